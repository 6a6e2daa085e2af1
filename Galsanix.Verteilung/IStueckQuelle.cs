/*
 * Defines an asynchronous, cancellable lookup that returns a byte array for a hash string.
 */
namespace Galsanix.Verteilung;

public interface IStueckQuelle
{
    Task<byte[]> HoleAsync(string hash, CancellationToken abbruch);
}
