namespace CanonSDK.Command
{
    /// <summary>
    /// A camera operation on the model given to its constructor.
    /// </summary>
    public abstract class Command
    {
        protected Camera.CameraModel model;

        public Command(Camera.CameraModel model)
        {
            this.model = model;
        }

        public abstract bool execute();
    }
}
