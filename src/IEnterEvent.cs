/*
 * Event that runs as a coroutine-style enumerator when it is entered.
 */
using System.Collections;

public interface IEnterEvent
{
    IEnumerator EnterEvent();
}
