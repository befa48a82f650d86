/*
 * Keeps a double within [min, max]; when min exceeds max, max wins.
 */
using System;
using System.Linq;

namespace SocialCam
{
    public static class DoubleExtensions
    {
        public static double Clamp(this double self, double min, double max)
        {
            return Math.Min(max, Math.Max(self, min));
        }
    }
}
