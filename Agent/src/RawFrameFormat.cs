namespace Agent
{
    public enum RawFrameFormat
    {
        BGRA32,   // 4 Bytes per pixel: Blue, Green, Red, Alpha
        RGB24,    // 3 Bytes per pixel: Red, Green, Blue
        RGBA32,   // 4 Bytes per pixel: Red, Green, Blue, Alpha
        /// <summary>
        /// Planar layout, with chroma planes at half width and half height.
        /// </summary>
        YUV420
    }
}
