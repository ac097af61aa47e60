namespace Explorer.Model
{
    /// <summary>
    /// Lists sort by this value, so the up-folder comes first, then folders, then files.
    /// </summary>
    public enum EntryKind
    {
        UpFolder,
        Folder,
        File
    }
}
