/*
 * Gives test data objects a readable and writable string identifier.
 */
namespace NationalInstruments.Skyline.TestMonitor.Model
{
    public interface ITestDataObject
    {
        string Id { get; set; }
    }
}
