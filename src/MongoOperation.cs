namespace NationalInstruments.Skyline.TestMonitor
{
    /// <summary>
    /// A simple delegate to call a function that says it will do some things with a Mongo database.
    /// </summary>
    /// <typeparam name="TOutput">The return type of the method being delegated.</typeparam>
    /// <returns>The return type of the method being delegated.</returns>
    public delegate TOutput MongoOperation<out TOutput>();
}
