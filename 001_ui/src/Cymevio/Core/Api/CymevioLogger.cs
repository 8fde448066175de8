/*
 * Replaceable log sink; messages are dropped until WriteLog is assigned.
 */
using System;

namespace Cymevio.Core.Api
{
    public static class CymevioLogger
    {
        public static Action<string> WriteLog { get; set; } = _ => { };
    }
}
