/*
 * Describes one DigitalOcean API request as an immutable value: method, operation label, path,
 * query pairs, optional body and an InvalidInputIsFinal flag, built through the named factories
 * below.
 */
using System.Net.Http;

namespace Renrelia.Hostpanel.Plugins.DigitalOcean.Infrastructure;

internal sealed record DigitalOceanCall(
    HttpMethod Method,
    string Operation,
    string Path,
    IReadOnlyList<KeyValuePair<string, string>> Query,
    object? Body,
    bool InvalidInputIsFinal)
{
    /// <summary>
    /// A null query becomes an empty list, so Query is never null from this factory.
    /// </summary>
    public static DigitalOceanCall Get(string operation, string path, IReadOnlyList<KeyValuePair<string, string>>? query = null) =>
        new(HttpMethod.Get, operation, path, query ?? [], Body: null, InvalidInputIsFinal: false);
    /// <summary>
    /// Same as Get except that the query is required and InvalidInputIsFinal is true.
    /// </summary>
    public static DigitalOceanCall Probe(string operation, string path, IReadOnlyList<KeyValuePair<string, string>> query) =>
        new(HttpMethod.Get, operation, path, query, Body: null, InvalidInputIsFinal: true);
    public static DigitalOceanCall Post(string operation, string path, object body) =>
        new(HttpMethod.Post, operation, path, [], body, InvalidInputIsFinal: false);
    /// <summary>
    /// Like Post but with InvalidInputIsFinal set; Replace is the PUT counterpart with the same
    /// flag.
    /// </summary>
    public static DigitalOceanCall Order(string operation, string path, object body) =>
        new(HttpMethod.Post, operation, path, [], body, InvalidInputIsFinal: true);
    public static DigitalOceanCall Replace(string operation, string path, object body) =>
        new(HttpMethod.Put, operation, path, [], body, InvalidInputIsFinal: true);
    /// <summary>
    /// Delete sends neither a body nor query parameters: the path names what goes.
    /// </summary>
    public static DigitalOceanCall Delete(string operation, string path) =>
        new(HttpMethod.Delete, operation, path, [], Body: null, InvalidInputIsFinal: false);
}
