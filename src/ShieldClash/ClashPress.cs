/*
 * Turns a held key into a latched reservation: Sample grants it only on a fresh press while
 * eligible and clears it on release, and Consumes claims the held key when it is reserved or
 * eligible.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ShieldTactics.ShieldClash
{
    internal sealed class ClashPress
    {
        internal bool Reserved { get; private set; }
        private bool wasHeld;
        internal bool Consumes(bool held, bool eligible)
        {
            return held && (Reserved || eligible);
        }

        internal bool Sample(bool held, bool eligible)
        {
            bool edge = held && !wasHeld;
            wasHeld = held;
            if (!held) Reserved = false;
            if (edge && eligible) Reserved = true;
            return edge && eligible;
        }
    }
}
