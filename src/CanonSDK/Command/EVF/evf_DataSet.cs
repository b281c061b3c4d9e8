/*
 * Groups an image stream handle, an enlargement ratio, zoom and image positions, and a histogram
 * array in one struct.
 */
using System;
using System.Drawing;

namespace CanonSDK.Command.EVF
{
	public struct evf_DataSet
	{	
		public IntPtr stream;	//  Image 
		public uint zoom;		//  Enlargement ratio
		public EDSDK.EdsPoint zoomPosition;
								//  Position coordinates.
		public EDSDK.EdsPoint imagePosition;
		public uint[] histogram;//  Histogram
	}
}
