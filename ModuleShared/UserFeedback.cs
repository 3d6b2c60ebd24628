/*
 * Mutable record, compared by value, holding a star rating, a comment and a screenshot as Base64
 * text.
 */
namespace ModuleShared;

public record UserFeedback() {
    public int Stars { get; set; }
    public string Comment { get; set; }
    public string ScreenshotBase64 { get; set; }
}
