namespace TalbeLor.Rendering;

public static class IccProfileWriter
{
    public static byte[] For(ExportColorSpace space) => throw new NotImplementedException();

    public static byte[]? FromSkia(ExportColorSpace space) => throw new NotImplementedException();
}
