/*
 * Carries an event's name alongside its unparsed JSON body as an immutable record.
 */
namespace QPad.Debugging;

public sealed record DapEvent(string Name, System.Text.Json.JsonElement Body);
