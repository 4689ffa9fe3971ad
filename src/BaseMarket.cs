/*
 * Runs a modal trade window between a buyer and a merchant agent, where the buyer buys fixed
 * offers for coins or sells all valuable unequipped items. Open records the pair and holds the
 * tactical pause unless one is already requested, and Close releases only a pause it took. Tick
 * handles Escape and closes the window on death, hostility, incapacitation or a distance over 5 m.
 * Draw repeats those checks during the GUI pass, renders the window and performs the trades. Stock
 * is stored per offer on the seller's ZDO, so it stays with that merchant.
 */
using System.Linq;
using UnityEngine;

namespace ValheimSquad
{
    public static class BaseMarket
    {
        private sealed class Offer
        {
            public string Item;
            public int Count;
            public int Price;
            public int Stock;
            public Offer(string i, int n, int p, int s) { Item = i; Count = n; Price = p; Stock = s; }
        }

        /// <summary>
        /// Each offer holds a prefab name, the stack size per purchase, the coin price, and the
        /// starting stock used while the ZDO holds no value yet.
        /// </summary>
        private static readonly Offer[] offers =
        {
            new Offer("VS_Bandage", 1, 8, 20),
            new Offer("ArrowWood", 20, 5, 10),
            new Offer("Raspberry", 5, 10, 8),
            new Offer("Resin", 10, 8, 8),
            new Offer("MeadHealthMinor", 1, 25, 4),
        };
        private static Humanoid buyer;
        private static SquadAgent seller;
        private static Rect bounds;
        private static string notice = "";
        /// <summary>
        /// True only when Open took the pause itself, so Close never releases a pause held by other
        /// code.
        /// </summary>
        private static bool ownsPause;
        /// <summary>
        /// Remembers the frame in which Escape closed the window. Later ConsumeEscape calls in that
        /// same frame keep returning true, so other handlers ignore the same key press.
        /// </summary>
        private static int escapeFrame = -1;
        public static bool Visible => seller && buyer;

        public static bool Merchant(Character c)
        {
            SquadAgent agent = c ? c.GetComponent<SquadAgent>() : null;
            ZNetView view = c ? c.GetComponent<ZNetView>() : null;
            // A merchant is an unrecruited agent whose FactionId is not 4 and whose valid ZDO
            // carries the vs_base_merchant flag.
            return agent && !agent.Recruited && agent.FactionId != 4
                && view && view.IsValid() && view.GetZDO().GetBool("vs_base_merchant");
        }

        public static void Open(Humanoid actor, Character trader)
        {
            if (!actor || !Merchant(trader) || trader.GetComponent<SquadAgent>().Hostile || BodyHealth.Incapacitated(trader)) return;
            NpcDialogue.Close();
            // Closing first releases any pause owned by an earlier session before ownership is
            // decided again.
            Close();
            buyer = actor;
            seller = trader.GetComponent<SquadAgent>();
            notice = "";
            ownsPause = !TacticalPause.Requested;
            if (ownsPause) TacticalPause.Hold();
        }

        public static void Close() { buyer = null; seller = null; if (ownsPause) { ownsPause = false; TacticalPause.Release(); } }
        public static bool ConsumeEscape()
        {
            if (escapeFrame == Time.frameCount) return true;
            if (!Visible || Console.IsVisible() || !Input.GetKeyDown(KeyCode.Escape)) return false;
            Close();
            escapeFrame = Time.frameCount;
            return true;
        }

        public static void Tick()
        {
            if (ConsumeEscape()) return;
            // If the buyer or seller object was destroyed, Visible turns false while ownsPause is
            // still set, so the pause is released here.
            if (!Visible)
            {
                if (ownsPause)
                {
                    Close();
                }
                return;
            }
            if (!Plugin.Ready || buyer.IsDead() || seller.Body.IsDead() || seller.Hostile
                || BodyHealth.Incapacitated(buyer) || BodyHealth.Incapacitated(seller.Body)
                || Vector3.Distance(buyer.transform.position, seller.transform.position) > 5f)
            {
                Close();
            }
        }

        public static void Draw()
        {
            if (!Visible)
            {
                return;
            }
            if (!Plugin.Ready || buyer.IsDead() || seller.Body.IsDead() || seller.Hostile
                || BodyHealth.Incapacitated(buyer) || BodyHealth.Incapacitated(seller.Body)
                || Vector3.Distance(buyer.transform.position, seller.transform.position) > 5f)
            {
                Close();
                return;
            }
            // Escape can also arrive as a GUI event, and Use stops later GUI code from handling it
            // again.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            {
                Close();
                Event.current.Use();
                return;
            }
            bounds = new Rect((Screen.width - 440) * .5f, (Screen.height - 340) * .5f, 440, 340);
            int previousDepth = GUI.depth;
            // A lower depth draws above other GUI; the previous value is restored at the end.
            GUI.depth = -50;
            GUI.Box(bounds, "");
            GUILayout.BeginArea(new Rect(bounds.x + 12, bounds.y + 10, bounds.width - 24, bounds.height - 20));
            GUILayout.Label($"{seller.Body.m_name} • {ModText.Get("Mercador")}");
            Inventory inv = buyer.GetInventory();
            ItemDrop.ItemData coins = ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>().m_itemData;
            GUILayout.Label(buyer.m_name + " • " + inv.CountItems(coins.m_shared.m_name) + ModText.Get(" moedas"));
            ZDO zdo = seller.GetComponent<ZNetView>().GetZDO();
            foreach (Offer offer in offers)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(offer.Item);
                if (!prefab) continue;
                ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData;
                // A missing key falls back to the offer's starting stock. For example, the first
                // bandage sale reads 20 and writes 19.
                int stock = zdo.GetInt("vs_stock_" + offer.Item, offer.Stock);
                if (GUILayout.Button($"{Localization.instance.Localize(item.m_shared.m_name)} ×{offer.Count} — {offer.Price}{ModText.Get(" moedas (")}{stock})", GUILayout.Height(30)))
                {
                    ItemDrop.ItemData purchase = item.Clone();
                    purchase.m_dropPrefab = prefab;
                    purchase.m_stack = offer.Count;
                    // The checks run in order: stock, coins, then inventory space. Coins are taken
                    // and stock is reduced only after AddItem succeeds.
                    if (stock <= 0) notice = "Sem estoque.";
                    else if (inv.CountItems(coins.m_shared.m_name) < offer.Price) notice = "Moedas insuficientes.";
                    else if (!inv.CanAddItem(purchase, purchase.m_stack)) notice = "Inventário cheio.";
                    else if (inv.AddItem(purchase))
                    {
                        inv.RemoveItem(coins.m_shared.m_name, offer.Price);
                        zdo.Set("vs_stock_" + offer.Item, stock - 1);
                        buyer.GetComponent<SquadAgent>()?.PersistInventory();
                        notice = "Compra realizada.";
                    }
                }
            }
            if (GUILayout.Button(ModText.Get("Vender objetos de valor"), GUILayout.Height(30)))
            {
                // Sells every unequipped item with a positive value except coins, at unit value ×
                // stack, so a stack of 3 worth 10 each earns 30. Each item is removed before its
                // coins are added so the freed slot can hold them. If adding the coins fails, a
                // clone of the item is put back and its value is not counted.
                ItemDrop.ItemData[] sellable = inv.GetAllItems()
                    .Where(i => i.m_shared.m_value > 0 && i.m_shared.m_name != coins.m_shared.m_name && !i.m_equipped).ToArray();
                int earned = 0;
                foreach (ItemDrop.ItemData sold in sellable)
                {
                    int value = sold.m_shared.m_value * sold.m_stack;
                    ItemDrop.ItemData removed = sold.Clone();
                    inv.RemoveItem(sold);
                    if (FactionBases.Add(inv, "Coins", value)) earned += value;
                    else inv.AddItem(removed);
                }
                buyer.GetComponent<SquadAgent>()?.PersistInventory();
                notice = earned > 0 ? ModText.Format("Venda: {0} moedas.", earned) : "Nenhum objeto de valor vendido; confira o espaço.";
            }
            // notice stores untranslated text and is passed through ModText.Get only when shown.
            GUILayout.Label(ModText.Get(notice));
            if (GUILayout.Button(ModText.Get("Fechar"), GUILayout.Height(28))) Close();
            GUILayout.EndArea();
            GUI.depth = previousDepth;
        }
    }
}
