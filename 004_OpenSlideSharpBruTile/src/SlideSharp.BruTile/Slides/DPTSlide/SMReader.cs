namespace SMReader
{
    public static class ErrorCode
    {
        public const int SUCCESS = 0;
        public const int FILE_NOT_FOUND = 1;
        public const int INVALID_FORMAT = 2;
        public const int MEMORY_ERROR = 3;
        public const int INVALID_PARAMETER = 4;
        public const int NOT_INITIALIZED = 5;
    }

    public struct ImageFileObj
    {
        public IntPtr Handle;
    }
}
