// Stands in for the maker's DNP and Kodak photo-printer handlers (Manager.DnpHandlers,
// Manager.KodakHandlers): each printer keeps a paper count (saved beside its prints) and
// "prints" by copying the file into %LOCALAPPDATA%\SelfUI\Prints\<printer>.
using System;
using System.IO;

namespace Manager
{
    internal class PaperPrinter
    {
        private const int FullRoll = 400;
        private readonly string folder, countFile;
        private readonly object sync = new object();

        public PaperPrinter(string name)
        {
            folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelfUI", "Prints", name);
            countFile = Path.Combine(folder, "paper.txt");
        }

        public int Paper
        {
            get { lock (sync) return File.Exists(countFile) ? int.Parse(File.ReadAllText(countFile).Trim()) : FullRoll; }
            private set { Directory.CreateDirectory(folder); File.WriteAllText(countFile, value.ToString()); }
        }

        // Returns null when printed, otherwise the reason it was not.
        public string Print(string path, int copies)
        {
            lock (sync)
            {
                if (!File.Exists(path)) return "File to print not found: " + path;
                int paper = Paper;
                if (paper < copies) return $"Not enough paper: {paper} left, {copies} asked.";
                Directory.CreateDirectory(folder);
                File.Copy(path, Path.Combine(folder, $"{DateTime.Now:yyyyMMdd_HHmmssfff}_x{copies}_{Path.GetFileName(path)}"));
                Paper = paper - copies;
                return null;
            }
        }
    }
}

namespace Manager.DnpHandlers
{
    public class DnpResult : OperationResult
    {
        public int Count { get; set; }
    }

    public static class DnpHandler
    {
        private static readonly PaperPrinter printer = new PaperPrinter("DNP");

        public static DnpResult Check() => new DnpResult { Success = true, Count = printer.Paper, Message = "" };

        public static DnpResult Print(string path, int copies, bool cut)
        {
            var error = printer.Print(path, copies);
            return new DnpResult { Success = error == null, Message = error ?? "", Count = printer.Paper };
        }
    }
}

namespace Manager.KodakHandlers
{
    public class KodakResult : OperationResult
    {
        public int Count { get; set; }
    }

    public static class KodakHandler
    {
        private static readonly PaperPrinter printer = new PaperPrinter("KODAK");

        public static KodakResult Check() => new KodakResult { Success = true, Count = printer.Paper, Message = "" };

        public static KodakResult Print(string path, int copies, bool cut)
        {
            var error = printer.Print(path, copies);
            return new KodakResult { Success = error == null, Message = error ?? "", Count = printer.Paper };
        }
    }
}
