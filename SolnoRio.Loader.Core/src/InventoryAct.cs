namespace SolnoRio.Loader.Core;

/// <summary>
/// What the item menu offers for an item: the item requests of <see cref="AgentActRequest"/>
/// (<see cref="AgentActRequest.Use"/>, <see cref="AgentActRequest.UseOnPet"/>,
/// <see cref="AgentActRequest.Wear"/>, <see cref="AgentActRequest.Remove"/> as <see cref="Off"/>,
/// read "Take off", and <see cref="AgentActRequest.ItemDrop"/>). Moving is the menu's "Move".
/// </summary>
public enum InventoryAct
{
    Use,
    UseOnPet,
    Wear,
    Off,
    Drop,
}
