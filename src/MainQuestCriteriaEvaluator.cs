/*
 * Decides whether a text criteria expression holds against save data. Evaluate handles the trivial
 * cases and turns any exception into false. EvaluateExpression negates a simple leading "!" and
 * then repeatedly replaces the first top-level parenthesised group with the literal TRUE or FALSE,
 * found recursively. Next, EvaluateLogicalExpression splits on "||" and then "&&", which makes AND
 * bind tighter than OR. The remaining single terms go to EvaluateCondition: a literal, a "!" term,
 * a bracketed typed comparison, an EAPHASE keyword, or else a plain save-data bool key.
 */
using UnityEngine;

using System;
using System.Linq;
using System.Collections.Generic;

public class MainQuestCriteriaEvaluator
{
    public static bool Evaluate(string criteria, SaveData saveData)
    {
        // A null or empty criteria means no condition, so it counts as met.
        if (string.IsNullOrEmpty(criteria)) return true;
        if (saveData == null)
        {
            Debug.LogError("SaveData is null in criteria evaluation");
            return false;
        }

        // "impossible", in any letter case, always fails without touching the save data.
        if (criteria.ToLower() == "impossible")
        {
            return false;
        }

        try
        {
            // 전체 괄호 제거 및 공백 정리
            criteria = criteria.Trim();
            return EvaluateExpression(criteria, saveData);
        }
        catch (Exception ex)
        {
            // Parse failures such as unbalanced parentheses are thrown deeper down and end here,
            // logged with the expression, as false.
            Debug.LogError($"Failed to evaluate criteria '{criteria}': {ex.Message}\n{ex.StackTrace}");
            return false;
        }
    }

    private static bool EvaluateExpression(string expr, SaveData saveData)
    {
        expr = expr.Trim();

        // NOT 연산자 처리 (!)
        if (expr.StartsWith("!") && !expr.Contains("&&") && !expr.Contains("||"))
        {
            var innerExpr = expr.Substring(1).Trim();
            return !EvaluateExpression(innerExpr, saveData);
        }

        // 괄호로 둘러싸인 표현식 처리
        while (expr.Contains("("))
        {
            // openIndex records where the first outermost "(" starts; nested parentheses only
            // raise openCount, so the whole outer group is evaluated recursively as one piece.
            int openCount = 0;
            int openIndex = -1;
            bool replaced = false;
            
            // 괄호 쌍 찾기
            for (int i = 0; i < expr.Length; i++)
            {
                if (expr[i] == '(')
                {
                    if (openCount == 0)
                    {
                        openIndex = i;
                    }
                    openCount++;
                }
                else if (expr[i] == ')')
                {
                    openCount--;
                    if (openCount == 0)
                    {
                        // 괄호 안의 표현식 평가
                        string innerExpr = expr.Substring(openIndex + 1, i - openIndex - 1);
                        // Example: "!(A||B) && C" with A true becomes "!TRUE && C", and the loop
                        // repeats until no "(" is left.
                        bool innerResult = EvaluateExpression(innerExpr, saveData);
                        
                        // 결과로 교체
                        expr = expr.Remove(openIndex, i - openIndex + 1)
                                 .Insert(openIndex, innerResult ? "TRUE" : "FALSE");
                        replaced = true;
                        break;
                    }
                }
            }
            // A "(" whose matching ")" never brings the count back to zero leaves replaced false
            // and throws, which stops the while loop from spinning forever.
            if (!replaced)
            {
                throw new FormatException($"Unbalanced parentheses in criteria: {expr}");
            }
        }

        return EvaluateLogicalExpression(expr, saveData);
    }

    private static bool EvaluateLogicalExpression(string expr, SaveData saveData)
    {
        // OR 연산 처리 (||)
        var orParts = SplitByOperator(expr, "||");
        // OR is split first, so "A && B || C" becomes "A && B " and " C", and the && half is split
        // again in the recursive call.
        if (orParts.Count > 1)
        {
            return orParts.Any(part => EvaluateLogicalExpression(part, saveData));
        }

        // AND 연산 처리 (&&)
        var andParts = SplitByOperator(expr, "&&");
        if (andParts.Count > 1)
        {
            return andParts.All(part => EvaluateLogicalExpression(part, saveData));
        }

        // 단일 조건 처리
        return EvaluateCondition(expr.Trim(), saveData);
    }

    /// <summary>
    /// Splits on every occurrence of op; the parts keep their surrounding spaces, which later Trim
    /// calls strip.
    /// </summary>
    private static List<string> SplitByOperator(string expr, string op)
    {
        var result = new List<string>();
        int lastPos = 0;
        int pos = expr.IndexOf(op);

        while (pos != -1)
        {
            result.Add(expr.Substring(lastPos, pos - lastPos));
            lastPos = pos + op.Length;
            pos = expr.IndexOf(op, lastPos);
        }

        if (result.Count > 0)
        {
            result.Add(expr.Substring(lastPos));
        }

        // No occurrence returns a single-item list with the whole expression, so callers see Count
        // 1 and move on to the next operator or the plain condition.
        return result.Count > 0 ? result : new List<string> { expr };
    }

    private static bool EvaluateCondition(string condition, SaveData saveData)
    {
        // Literals are matched only in all-upper or all-lower case; the upper form is what the
        // parenthesis replacement inserts.
        condition = condition.Trim();
        
        // 불리언 리터럴 처리
        if (condition == "TRUE" || condition == "true")
        {
            return true;
        }
        if (condition == "FALSE" || condition == "false")
        {
            return false;
        }

        // NOT 연산자 처리 (!)
        if (condition.StartsWith("!"))
        {
            // Handles "!" left over after splitting, including "!TRUE" from a replaced group, and
            // repeated "!!" by recursion.
            var innerCondition = condition.Substring(1).Trim();
            return !EvaluateCondition(innerCondition, saveData);
        }
        
        // 타입이 지정된 조건 처리 [TYPE/Key_Name>Value]
        if (condition.StartsWith("[") && condition.EndsWith("]"))
        {
            // Only a term that both starts with "[" and ends with "]" is typed; anything else
            // falls through to the keyword checks and then to a bool key.
            return EvaluateTypedCondition(condition, saveData);
        }
        
        // 특수 케이스 처리
        if (condition.Equals("EAPHASE4"))
        {
            // The EAPHASE keywords compare the current phase number, so EAPHASE4 holds from phase
            // 4 onward; each needs an exact, case-sensitive match.
            return DungeonManager.EAPhase > 3;
        }
        if (condition.Equals("EAPHASE5"))
        {
            return DungeonManager.EAPhase > 4;
        }
        if (condition.Equals("EAPHASE6"))
        {
            return DungeonManager.EAPhase > 5;
        }

        // Any other bare name reads a save bool, and a missing key counts as false.
        return saveData.GetBool(condition, false);
    }

    /// <summary>
    /// Example: "[INT/Gold&gt;=10]" gives type INT, key "Gold", operator "&gt;=" and value "10",
    /// and compares the saved int with 10.
    /// </summary>
    private static bool EvaluateTypedCondition(string condition, SaveData saveData)
    {
        // [TYPE/Key_Name>Value] 형식 파싱
        string content = condition.Substring(1, condition.Length - 2).Trim();
        int slashIndex = content.IndexOf('/');
        
        if (slashIndex == -1)
        {
            Debug.LogWarning($"Invalid typed condition format: {condition}. Expected [TYPE/Key_Name>=Value]");
            return false;
        }

        string type = content.Substring(0, slashIndex).Trim().ToUpper();
        string rest = content.Substring(slashIndex + 1).Trim();

        // 비교 연산자 찾기 (>=, <=, >, <, ==, !=)
        string[] operators = new[] { ">=", "<=", "==", "!=", ">", "<" };
        // The two-character operators are searched before ">" and "<", so "a>=3" is not read as
        // key "a" with value "=3".
        string foundOp = null;
        int opIndex = -1;

        foreach (var op in operators)
        {
            int idx = rest.IndexOf(op);
            if (idx != -1)
            {
                foundOp = op;
                opIndex = idx;
                break;
            }
        }

        // With no operator, the key alone is tested for being true or nonzero, e.g. "[INT/Kills]"
        // holds for any saved value other than 0.
        if (foundOp == null)
        {
            // 연산자가 없으면 Bool 체크 (Key_Name만 있는 경우)
            if (type == "BOOL" || type == "INT" || type == "FLOAT")
            {
                string key = rest;
                if (type == "BOOL") return saveData.GetBool(key, false);
                if (type == "INT") return saveData.GetInt(key, 0) != 0;
                if (type == "FLOAT") return saveData.GetFloat(key, 0f) != 0;
            }
            
            Debug.LogWarning($"No comparison operator found in condition: {condition}");
            return false;
        }

        // 키와 값 분리 (Key_Name, Value)
        string key2 = rest.Substring(0, opIndex).Trim();
        string valStr = rest.Substring(opIndex + foundOp.Length).Trim();

        // type was upper-cased above, so "int" and "INT" both work; an unknown type or an
        // unparsable value logs a warning and yields false.
        switch (type)
        {
            case "INT":
                if (!int.TryParse(valStr, out int intVal))
                {
                    Debug.LogWarning($"Failed to parse integer value '{valStr}' in condition: {condition}");
                    return false;
                }
                int savedInt = saveData.GetInt(key2, 0);
                return CompareValues(savedInt, intVal, foundOp);

            case "FLOAT":
                if (!float.TryParse(valStr, out float floatVal))
                {
                    Debug.LogWarning($"Failed to parse float value '{valStr}' in condition: {condition}");
                    return false;
                }
                float savedFloat = saveData.GetFloat(key2, 0f);
                return CompareValues(savedFloat, floatVal, foundOp);

            case "BOOL":
                if (!bool.TryParse(valStr, out bool boolVal))
                {
                    Debug.LogWarning($"Failed to parse boolean value '{valStr}' in condition: {condition}");
                    return false;
                }
                bool savedBool = saveData.GetBool(key2, false);
                // bool ordering puts false before true, so every operator works here, e.g. ">"
                // holds only for saved true against false.
                return CompareValues(savedBool, boolVal, foundOp);

            default:
                Debug.LogWarning($"Unsupported type '{type}' in condition: {condition}. Supported types: INT, FLOAT, BOOL");
                return false;
        }
    }

    /// <summary>
    /// Maps the sign of CompareTo onto the operator found by the parser; an unknown operator logs
    /// and yields false.
    /// </summary>
    private static bool CompareValues<T>(T left, T right, string op) where T : IComparable<T>
    {
        int compareResult = left.CompareTo(right);

        switch (op)
        {
            case ">=": return compareResult >= 0;
            case "<=": return compareResult <= 0;
            case ">": return compareResult > 0;
            case "<": return compareResult < 0;
            case "==": return compareResult == 0;
            case "!=": return compareResult != 0;
            default:
                Debug.LogWarning($"Unsupported comparison operator: {op}");
                return false;
        }
    }
}
