/*
 * Describes one kiosk as read from device.json: its identity, volume, payment terminal, paper
 * count, languages, menus, hardware settings and pose lists. Only RemainPaper and TerminalNo raise
 * change notifications, so only those two update bound views when they change after loading.
 */
using System.Collections.Generic;
using SelfUI.Enums;
using SelfUI.Base;

namespace SelfUI.Models
{
    /// <summary>
    /// The kiosk's device as the server describes it, with its menus, languages and hardware settings.
    /// </summary>
    public class DeviceModel : ViewModelBase
    {
        public int Id { get; set; }

        public string DeviceName { get; set; }

        public string Version { get; set; }

        public string Location { get; set; }

        public int Volume { get; set; }

        public GROUP_TYPES Group { get; set; }

        public POS_TYPES PosType { get; set; }

        /// <summary>
        /// Backing fields let the setters raise OnPropertyChanged; assigning the same value still
        /// raises the event.
        /// </summary>
        private int _remainPaper;
        public int RemainPaper
        {
            get => _remainPaper;
            set { _remainPaper = value; OnPropertyChanged(); }
        }

        private string _terminalNo;
        public string TerminalNo
        {
            get => _terminalNo;
            set { _terminalNo = value; OnPropertyChanged(); }
        }

        public LanguageModel Language { get; set; }

        /// <summary>
        /// Lists and settings objects start non-null, so a JSON document that omits them leaves
        /// empty collections and default settings instead of null.
        /// </summary>
        public List<LanguageModel> Languages { get; set; } = new List<LanguageModel>();

        public List<MenuModel> Menus { get; set; } = new List<MenuModel>();

        public List<MenuModel> OtherMenus { get; set; } = new List<MenuModel>();

        public CameraModel Camera { get; set; } = new CameraModel();

        public PrinterModel Printer { get; set; } = new PrinterModel();

        public LightModel Light { get; set; } = new LightModel();

        public List<string> LeftPoses { get; set; } = new List<string>();

        public List<string> RightPoses { get; set; } = new List<string>();

        public List<string> LoveLeftPoses { get; set; } = new List<string>();

        public List<string> LoveRightPoses { get; set; } = new List<string>();
    }
}
