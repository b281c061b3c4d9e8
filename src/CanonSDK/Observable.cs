using System.Collections.Generic;

namespace CanonSDK
{
    /// <summary>
    /// Holds the Observers and reports each event to all of them.
    /// </summary>
    public class Observable
    {
        private List<Observer> observers = new List<Observer>();

        public void addObserver(Observer observer)
        {
            observers.Add(observer);
        }

        public void notifyObservers(int msg, int data)
        {
            foreach (Observer observer in observers)
            {
                observer.UpdateWindow(this, msg, data);
            }
        }
    }
}
