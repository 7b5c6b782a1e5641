/// <summary>
/// Kinds of conversation node: a spoken line, a choice, or a function.
/// </summary>
public enum EConversationNodeType
{
    Saying = 0,
    Choice = 1,
    Function = 2,
}
