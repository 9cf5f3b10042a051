namespace Flipr;

public sealed class FliprException : Exception
{
    public FliprException(string message) : base(message) { }
}
