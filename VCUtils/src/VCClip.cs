/*
 * Four doubles, Start, End, StartLocal and EndLocal, form a clip value that compares by value.
 * Equals needs all four to match, and GetHashCode mixes the same four with the 17/31 multiply-add
 * scheme, so equal clips always hash alike.
 */
using System;

namespace VCUtils
{
    [Serializable]
    public struct VCClip
    {
        public double Start;
        public double End;
        public double StartLocal;
        public double EndLocal;

        public override bool Equals(Object obj)
        {
            if (obj != null && (obj.GetType() == typeof(VCClip)))
            {
                VCClip v = (VCClip)obj;

                // Doubles are compared exactly, so values that differ only by rounding make
                // different clips.
                if ((Start == v.Start) && (End == v.End) && (StartLocal == v.StartLocal) && (EndLocal == v.EndLocal))
                {
                    return (true);
                }
                else
                {
                    return (false);
                }
            }

            return (false);
        }

        public override int GetHashCode()
        {
            // http://stackoverflow.com/questions/263400/what-is-the-best-algorithm-for-an-overridden-system-object-gethashcode

            int hash = 17;

            hash = (hash * 31) + Start.GetHashCode();
            hash = (hash * 31) + End.GetHashCode();
            hash = (hash * 31) + StartLocal.GetHashCode();
            hash = (hash * 31) + EndLocal.GetHashCode();

            return (hash);
        }
    }
}
