/*
 * Shared serializer settings: Pretty writes indented JSON; Web uses camelCase names and
 * case-insensitive matching, written compact.
 */
using System.Text.Json;

namespace Transferly;

internal static class JsonOptions
{
    public static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true };
    public static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web) { WriteIndented = false };
}
