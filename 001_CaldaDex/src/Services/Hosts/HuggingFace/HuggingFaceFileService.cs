/*
 * Supplies the file-transfer and remote-command side of the HuggingFace provider through the
 * IHostFileService contract. HuggingFaceHostingProvider takes this concrete type in its
 * constructor and returns it from its FileService property, so any caller that copies files,
 * creates directories, reads or writes remote content, or runs commands on an Instance through
 * that provider reaches these methods. Each method throws NotImplementedException directly instead
 * of returning a faulted Task, so the exception is raised at the call itself, before the caller
 * has a task to await.
 */
using CaldaDex.Models.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CaldaDex.Services.Hosts.HuggingFace
{
    /// <summary>
    /// Stub implementation of IHostFileService for HuggingFace
    /// </summary>
    public class HuggingFaceFileService : IHostFileService
    {
        /// <summary>
        /// Set once from the constructor argument and never reassigned.
        /// </summary>
        private readonly ILogger<HuggingFaceFileService> _logger;

        public HuggingFaceFileService(ILogger<HuggingFaceFileService> logger)
        {
            _logger = logger;
        }

        public Task<bool> CreateDirectoriesAsync(Instance instance, Dictionary<string, string> standardPaths)
        {
            throw new NotImplementedException("HuggingFace file operations not yet implemented");
        }

        public Task<bool> CreateDirectoryAsync(Instance instance, string directoryPath)
        {
            throw new NotImplementedException("HuggingFace file operations not yet implemented");
        }

        public Task<(bool success, string output, string error)> ExecuteCommandAsync(Instance instance, string command, TimeSpan? timeout = null, RetryProfile retryProfile = RetryProfile.Provisioning)
        {
            throw new NotImplementedException("HuggingFace file operations not yet implemented");
        }

        public Task<bool> CopyFromInstanceAsync(Instance instance, string remotePath, string localPath)
        {
            throw new NotImplementedException("HuggingFace file operations not yet implemented");
        }

        public Task<bool> CopyToInstanceAsync(Instance instance, string localPath, string remotePath)
        {
            throw new NotImplementedException("HuggingFace file operations not yet implemented");
        }

        public Task<string> ReadFileContentAsync(Instance instance, string remotePath, RetryProfile retryProfile = RetryProfile.Provisioning)
        {
            throw new NotImplementedException("HuggingFace file operations not yet implemented");
        }

        public Task<bool> WriteFileContentAsync(Instance instance, string remotePath, string content)
        {
            throw new NotImplementedException("HuggingFace file operations not yet implemented");
        }

        /// <summary>
        /// The progress reporter is optional and defaults to null, so callers may omit it.
        /// </summary>
        public Task<bool> CopyFolderToInstanceAsync(Instance instance, string localFolderPath, string remoteFolderPath, IProgress<double>? progress = null)
        {
            throw new NotImplementedException("HuggingFace Spaces are serverless and don't support model deployment file transfers");
        }
    }
}
