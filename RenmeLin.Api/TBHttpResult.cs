/*
 * Carries a typed result and an exception together, both freely settable.
 */
using System;

namespace RenmeLin.Api
{
    public class TBHttpResult<T>
    {
        public T Result { get; set; }
        public Exception Error { get; set; }
    }
}
