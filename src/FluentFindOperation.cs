using MongoDB.Driver;

namespace NationalInstruments.Skyline.TestMonitor
{
    /// <summary>
    /// Delegate to do some operations on an existing IFindFluent cursor, like <c>SortBy(x => x.UpdatedAt, SortOrder.Ascending).Skip(skip).Limit(limit)</c>
    /// </summary>
    /// <typeparam name="TDocument">Requested document type from a database.</typeparam>
    /// <typeparam name="TProjection">Projected document type from a database.</typeparam>
    /// <param name="find">An existing document cursor for a database.</param>
    /// <returns>A filtered/sorted/limited IFindFluent cursor.</returns>
    public delegate IFindFluent<TDocument, TProjection> FluentFindOperation<TDocument, TProjection>(IFindFluent<TDocument, TProjection> find);
}
