/*
 * A token bucket that fills at a byte rate up to half a second's worth. Reserve takes a packet's
 * bytes even when that drives the level below zero, and answers how long the packet must wait for
 * the level to come back to zero; Refund gives the bytes of a packet that was not sent back.
 */
namespace Sluice.Core.Limits;

/// <summary>One rate's budget, in bytes, over time in seconds.</summary>
public sealed class TokenBucket
{
    /// <summary>How much unused rate may be saved up for a burst, in seconds of the rate.</summary>
    public const double BurstSeconds = 0.5;

    private double _tokens;
    private double _lastSeconds;

    /// <summary>A new bucket starts full.</summary>
    public TokenBucket(long bytesPerSecond, double nowSeconds)
    {
        BytesPerSecond = bytesPerSecond;
        _tokens = Capacity;
        _lastSeconds = nowSeconds;
    }

    public long BytesPerSecond { get; private set; }

    private double Capacity => BytesPerSecond * BurstSeconds;

    /// <summary>Changes the rate; what is in the bucket stays, trimmed to the new capacity.</summary>
    public void SetRate(long bytesPerSecond, double nowSeconds)
    {
        Refill(nowSeconds);
        BytesPerSecond = bytesPerSecond;
        _tokens = Math.Min(_tokens, Capacity);
    }

    /// <summary>Charges the bytes and returns the seconds to wait before sending them; 0 to send now.</summary>
    public double Reserve(int bytes, double nowSeconds)
    {
        Refill(nowSeconds);
        _tokens -= bytes;
        return _tokens >= 0 ? 0 : -_tokens / BytesPerSecond;
    }

    public void Refund(int bytes) => _tokens = Math.Min(Capacity, _tokens + bytes);

    private void Refill(double nowSeconds)
    {
        if (nowSeconds > _lastSeconds)
        {
            _tokens = Math.Min(Capacity, _tokens + (nowSeconds - _lastSeconds) * BytesPerSecond);
            _lastSeconds = nowSeconds;
        }
    }
}
