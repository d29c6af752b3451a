namespace Elledex.Module.Helpers {
    /// <summary>Load state of the template folder cache (TemplateSnapshot.State).</summary>
    public enum TemplateCacheState {
        /// <summary>Nothing loaded yet.</summary>
        NotLoaded,
        /// <summary>A load runs; the snapshot may already hold the folders read so far.</summary>
        Loading,
        /// <summary>The last load finished.</summary>
        Loaded,
        /// <summary>The last load failed; it is retried after a delay.</summary>
        Failed,
    }
}
