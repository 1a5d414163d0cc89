namespace SydeRio
{
    /// <summary>
    /// Marks the tiles that WindowsCredentialProvider hands to LogonUI.
    /// </summary>
    public interface IWindowsCredentialProviderTile
    {
    }
}
