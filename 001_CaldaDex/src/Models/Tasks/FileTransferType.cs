namespace CaldaDex.Models.Tasks;

/// <summary>
/// Represents the type of file transfer operation being performed.
/// </summary>
public enum FileTransferType
{
    /// <summary>
    /// Direct HTTP/HTTPS URL download to vast.ai instance.
    /// Instance downloads file directly from source URL.
    /// </summary>
    HttpDownload,
    
    /// <summary>
    /// Upload local file to vast.ai instance via SSH/SCP.
    /// Source is local machine, destination is remote instance.
    /// </summary>
    SshUpload,
    
    /// <summary>
    /// Download file from vast.ai instance via SSH/SCP to local machine.
    /// Source is remote instance, destination is local machine.
    /// </summary>
    SshDownload,
    
    /// <summary>
    /// Download HTTP/HTTPS file and stream directly to vast.ai instance via SSH.
    /// No local caching - direct pipe from HTTP to instance.
    /// </summary>
    HttpToSsh,
    
    /// <summary>
    /// Copy file within local machine (source and destination both on local filesystem).
    /// High-speed local copy for importing model files.
    /// </summary>
    LocalCopy
}
