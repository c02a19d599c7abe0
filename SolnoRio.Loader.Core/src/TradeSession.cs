namespace SolnoRio.Loader.Core;


// One side of a trade, with its session.
public sealed record TradeSide(AgentSession Session, int Id, string Name);

// One item on the trade packet.
public sealed record TradeItem(int Bag, int Slot, int VNum, int Amount);

// A side that gives gold on the trade, and whether it and the receiver see each other.
public sealed record GoldDonor(TradeSide Side, long Gold, bool SeesReceiver, bool SeenByReceiver);
