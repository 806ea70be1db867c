/*
 * Defines the JSON shapes exchanged with a chat-completion service: a request built from messages
 * whose content is a list of text or image parts, replies read as choices holding whole or
 * streamed text, streaming content deltas, and a list of model ids. Subclass constructors fix each
 * part's type value, so callers only fill in the payload properties.
 */
namespace MeltaTix.Core.Models;

using System.Text.Json;
using System.Text.Json.Serialization;

// --- Request ---

[JsonDerivedType(typeof(TextRequestMessagePart))]
[JsonDerivedType(typeof(ImageRequestMessagePart))]
public class RequestMessagePart
{
    /// <summary>
    /// Set only by subclass constructors and written out through the get-only Type, so a bare
    /// RequestMessagePart serializes with a null type.
    /// </summary>
    protected string? type = null;

    [JsonPropertyName("type")]
    public string? Type => type;
}

public class TextRequestMessagePart : RequestMessagePart
{
    public TextRequestMessagePart()
    {
        this.type = "text";
    }

    [JsonPropertyName("text")]
    public string? Text { get; set; }
}

public class ImageRequestMessagePart : RequestMessagePart
{
    public ImageRequestMessagePart()
    {
        this.type = "image_url";
    }

    [JsonPropertyName("image_url")]
    public ImageUrl? ImageUrl { get; set; }
}

public class ImageUrl
{
    [JsonPropertyName("url")]
    public required string Url { get; set; }
}

public class RequestMessage
{
    [JsonPropertyName("role")]
    public string Role { get; set; } = "user";

    /// <summary>
    /// Typed as the base class; the JsonDerivedType attributes let the serializer write each
    /// element's subclass properties, such as text or image_url.
    /// </summary>
    [JsonPropertyName("content")]
    public required List<RequestMessagePart> Content { get; set; }
}

public class ChatRequest
{
    [JsonPropertyName("model")]
    public required string Model { get; set; }

    [JsonPropertyName("messages")]
    public required List<RequestMessage> Messages { get; set; }

    /// <summary>
    /// These defaults are sent unless overridden: 512 tokens, temperature 0.7, and no streaming.
    /// </summary>
    [JsonPropertyName("max_tokens")]
    public int MaxTokens { get; set; } = 512;

    [JsonPropertyName("temperature")]
    public double Temperature { get; set; } = 0.7;

    [JsonPropertyName("stream")]
    public bool Stream { get; set; } = false;
}

// --- Response ---

public class ChatChoice
{
    /// <summary>
    /// Message and Delta share DeltaContent, so the text is read through Content whichever of the
    /// two the reply fills.
    /// </summary>
    [JsonPropertyName("message")]
    public DeltaContent? Message { get; set; }

    [JsonPropertyName("delta")]
    public DeltaContent? Delta { get; set; }

    [JsonPropertyName("index")]
    public int? Index { get; set; }

    [JsonPropertyName("finish_reason")]
    public string? FinishReason { get; set; }
}

public class DeltaContent
{
    [JsonPropertyName("content")]
    public string? Content { get; set; }
}

public class ChatResponse
{
    [JsonPropertyName("choices")]
    public List<ChatChoice>? Choices { get; set; }
}

// --- Streaming ---

public class StreamMessage
{
    public string? Content { get; set; }
    public bool IsError { get; set; }
    public string? Error { get; set; }
}

public class StreamDelta
{
    protected string? type = null;

    [JsonPropertyName("type")]
    public string? Type => type;
}

public class ContentStreamDelta : StreamDelta
{
    public ContentStreamDelta()
    {
        this.type = "content_block_delta";
    }

    /// <summary>
    /// The JSON delta object maps to Data, which holds the text fragment.
    /// </summary>
    [JsonPropertyName("delta")]
    public DataStreamDelta? Data { get; set; }
}

public class DataStreamDelta
{
    [JsonPropertyName("text")]
    public string? Text { get; set; }
}

// --- Model ---

public class ModelData
{
    [JsonPropertyName("data")]
    public List<ModelInformation>? Data { get; set; }
}

public class ModelInformation
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }
}
