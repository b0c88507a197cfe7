/*
 * Holds one process-wide table mapping string keys to integer counts.
 */
using System.Collections.Generic;

class TokenCounter
{
    internal static Dictionary<string, int> Counts;
}
