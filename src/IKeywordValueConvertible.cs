/*
 * Converts a value into a list of paired keyword and value strings.
 */
using System.Collections.Generic;

public interface IKeywordValueConvertible
{
    List<(string, string)> ConvertValue();
}
