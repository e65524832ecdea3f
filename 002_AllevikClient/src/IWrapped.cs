/*
 * Exposes the underlying object of type T that an interface wraps.
 */
namespace Allevik.Client
{
    public interface IWrapped<T>
    {
        T WrapTarget { get; }
    }
}
