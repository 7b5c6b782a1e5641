/*
 * Intrinsic body: takes a context and a partial result, and returns a result.
 */
namespace Miniscript
{
    public delegate Intrinsic.Result IntrinsicCode(TAC.Context context, Intrinsic.Result partialResult);
}
