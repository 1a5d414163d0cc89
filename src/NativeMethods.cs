namespace SydeRio
{
    /// <summary>
    /// The HRESULT and NTSTATUS values that the tile returns and compares.
    /// </summary>
    internal static class NativeMethods
    {
        public const int S_OK = 0;
        public const int E_NOTIMPL = unchecked((int)0x80004001);
        public const int E_FAIL = unchecked((int)0x80004005);
        public const int E_INVALIDARG = unchecked((int)0x80070057);
        public const int SUCCESS = 0;
        public const int STATUS_PASSWORD_MUST_CHANGE = unchecked((int)0xC0000224);
    }
}
