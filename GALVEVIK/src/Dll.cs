namespace GALVEVIK
{
    /// <summary>
    /// The 32-bit twin of Dll64. ExtractNativeLibs writes the driver of either bitness to the same
    /// MFS100Dll.dll, so Dll64's declarations serve both.
    /// </summary>
    class Dll : Dll64
    {
    }
}
