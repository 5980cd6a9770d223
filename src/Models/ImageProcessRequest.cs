/*
 * Bundles the inputs for drawing a print layout: the chosen menu, the shots, the filter, the image
 * id, the output path and the text, plus preview and resize flags.
 */
using System;
using System.Collections.Generic;
using SelfUI.Enums;

namespace SelfUI.Models
{
    /// <summary>
    /// What a print layout is asked to draw.
    /// </summary>
    public class ImageProcessRequest
    {
        public MenuModel SelectedMenu { get; set; }

        /// <summary>
        /// Starts empty rather than null, so callers can add shots directly.
        /// </summary>
        public List<CapturedModel> Captureds { get; set; } = new List<CapturedModel>();

        public bool IsPreview { get; set; }

        public FILTER_TYPES FilterType { get; set; }

        public Guid ImageId { get; set; }

        public bool IsResize { get; set; }

        public string OutputPath { get; set; }

        public string Text { get; set; }
    }
}
