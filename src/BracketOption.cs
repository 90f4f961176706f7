/*
 * Holds a pair of strings, one for an opening side and one for a closing side.
 */
namespace SikiRaku {
    public class BracketOption {
        public string open { get; set; }
        public string close { get; set; }
    }
}
