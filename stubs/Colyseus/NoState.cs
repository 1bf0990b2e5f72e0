// Stands in for the Colyseus client's NoState: the state type of a room that has none.
namespace Colyseus
{
    public class NoState : Schema.Schema
    {
    }
}
