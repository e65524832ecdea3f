namespace Allevik.Client
{
    public static partial class FlatFile
    {
    }
}
