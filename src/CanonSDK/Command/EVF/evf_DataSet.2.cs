/*
 * Bundles a stream handle, zoom value, two EdsPoint positions and a histogram array.
 */
using System;
using System.Timers;

namespace CanonSDK.Command.EVF
{
    public struct evf_DataSet
    {
        public IntPtr stream;
        public uint zoom;
        public EDSDK.EdsPoint zoomPosition;
        public EDSDK.EdsPoint imagePosition;
        public uint[] histogram;
    }
}
