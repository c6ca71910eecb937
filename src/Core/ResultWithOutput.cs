/*
 * Pairs a result with an extra output value, and Deconstruct lets callers write var (result,
 * output) = ... to unpack both.
 */
using ErrorOr;

namespace RALDAZA.Core;
public sealed class ResultWithOutput<TResult, TOut>
{
    public TResult Result { get; }
    public TOut Out { get; }

    public ResultWithOutput(TResult result, TOut @out)
    {
        Result = result;
        Out = @out;
    }

    public void Deconstruct(out TResult result, out TOut @out)
    {
        result = Result;
        @out = Out;
    }
}
