/// <summary>
/// Told by PhotonClientComponent how the level upload and download go.
/// </summary>
internal interface IRefreshable
{
    /// <summary>
    /// The upload finished; data is the service's answer.
    /// </summary>
    void OnDownloadData(byte[] data);

    void SetDownloadProgress(int progress);

    /// <summary>
    /// The upload was cancelled.
    /// </summary>
    void ResetDownload();

    /// <summary>
    /// The upload failed.
    /// </summary>
    void BeginDownload(string message);

    void LoadCompressedState(byte[] data);

    void UpdateProgress(int progress);

    void CancelDownload();

    void ShowDownloadError(string message);
}
