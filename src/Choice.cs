namespace LiveEntranceDownloader {
    /// <summary>
    /// A combo box item: the form reads Id back, the box shows the text.
    /// </summary>
    sealed class Choice {
        readonly string text;
        public string Id { get; private set; }
        public Choice(string id, string text) { Id = id; this.text = text; }
        public override string ToString() { return text; }
    }
}
