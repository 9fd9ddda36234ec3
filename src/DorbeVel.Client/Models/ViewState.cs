/*
 * Lists three states a view can take: Default, Busy and Loading.
 */
namespace DorbeVel.Client.Models
{
    public enum ViewState
    {
        Default,
        Busy,
        Loading
    }
}
