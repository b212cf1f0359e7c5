namespace SnapToolsWPF
{
    partial class Data
    {
        /// <summary>
        /// Explicit parameterless constructor, so instances can be created without arguments.
        /// </summary>
        public Data() { }
    }
}
