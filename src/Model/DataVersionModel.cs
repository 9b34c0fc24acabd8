namespace NationalInstruments.Skyline.TestMonitor.Model
{
    using System;

    /// <summary>
    /// One record of the DataVersion collection: the data version reached and when.
    /// </summary>
    public class DataVersionModel
    {
        public string Id { get; set; }

        public DateTime Timestamp { get; set; }

        public int Version { get; set; }
    }
}
