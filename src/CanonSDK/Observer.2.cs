/*
 * One callback receiving the source Observable, a message number and data.
 */
using System.Linq;

namespace CanonSDK
{
    public interface Observer
    {
        void UpdateWindow(Observable from, int msg, int data);
    }
}
