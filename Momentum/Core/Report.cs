/*
 * Holds a report's subject and HTML body, plus an optional plain-text body.
 */
namespace Momentum.Core
{
    public sealed class Report
    {
        public string Subject { get; set; }
        public string Html { get; set; }
        public string? PlainText { get; set; }
    }
}
