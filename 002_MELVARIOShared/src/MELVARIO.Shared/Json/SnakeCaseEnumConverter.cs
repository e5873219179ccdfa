using System.Text.Json;
using System.Text.Json.Serialization;

namespace MELVARIO.Shared.Json;

/// <summary>Serializes enum values as snake_case strings; integer values are accepted on read.</summary>
public sealed class SnakeCaseEnumConverter<T> : JsonStringEnumConverter<T>
    where T : struct, Enum
{
    /// <summary>
    /// The true argument lets integer values be read alongside snake_case names.
    /// </summary>
    public SnakeCaseEnumConverter()
        : base(JsonNamingPolicy.SnakeCaseLower, true)
    {
    }
}
