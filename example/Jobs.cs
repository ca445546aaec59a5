// The job scenarios of the start, one method each.
using System;
using UnityEngine;

namespace ShieldTactics.Example
{
    public static partial class Jobs
    {
        public static int Guard() { Console.WriteLine("guard: not yet"); return 0; }
        public static int Cover() { Console.WriteLine("cover: not yet"); return 0; }
        public static int BashJob() { Console.WriteLine("bash: not yet"); return 0; }
        public static int Clash() { Console.WriteLine("clash: not yet"); return 0; }
        public static int Compat() { Console.WriteLine("compat: not yet"); return 0; }
    }
}
