namespace FastShare;

/// <summary>What a folder rule decides on its own.</summary>
public enum FolderOp { Download, Send, Modify, Delete }
