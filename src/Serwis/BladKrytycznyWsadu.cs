/*
 * Exception type that only forwards a message, and optionally an inner cause, to the base
 * Exception.
 */
using System;

namespace zensatia.Serwis
{
    /// <summary>
    /// Błąd krytyczny trybu wsadowego.
    /// </summary>
    public class BladKrytycznyWsadu : Exception
    {
        public BladKrytycznyWsadu(string wiadomosc) : base(wiadomosc) { }
        /// <summary>
        /// The wrapped exception becomes InnerException, keeping the original error and its stack
        /// trace.
        /// </summary>
        public BladKrytycznyWsadu(string wiadomosc, Exception wewnetrzny) : base(wiadomosc, wewnetrzny) { }
    }
}
