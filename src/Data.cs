namespace SnapToolsWPF
{
    partial class Data
    {
        /// <summary>
        /// The screenshot overlay's page, embedded from overlay/screenshot/Overlay.html.
        /// </summary>
        public static readonly string HTML = new System.IO.StreamReader(typeof(Data).Assembly.GetManifestResourceStream("SnapToolsWPF.overlay.screenshot.Overlay.html")).ReadToEnd();

        /// <summary>
        /// Explicit parameterless constructor, so instances can be created without arguments.
        /// </summary>
        public Data() { }
    }
}
