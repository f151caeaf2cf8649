/*
 * The error every layer throws with a text key or an office error code as its message.
 */
using System;

namespace RenteRo.External
{
    internal sealed class PortalError : Exception
    {
        public PortalError(string code) : base(code) { }
    }
}
