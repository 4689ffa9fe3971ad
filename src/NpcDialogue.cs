/*
 * Runs one modal conversation between a player-side speaker and another character, drawn with
 * Unity IMGUI. Open checks both sides, tears down any earlier conversation and stores the pair in
 * static fields. It also subscribes to their damage events and takes the tactical pause if no one
 * else holds it. Tick closes the conversation when a participant dies, fights, moves apart or
 * another window opens. Draw renders the history and the buttons for the current Stage, and clicks
 * advance the stage. Close undoes every subscription and the pause. The Menu.Update prefix shares
 * ConsumeEscape, so one Escape press cannot also reach the native menu.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimSquad;

public static class NpcDialogue
{
    /// <summary>
    /// Topics is the resting stage. Reason, then Confirm, then Offer forms the paid recruitment
    /// path. Prison walks four answer prompts. PrisonDenied leaves only the close button.
    /// </summary>
    enum Stage
    {
        Topics,
        Reason,
        Confirm,
        Offer,
        Prison,
        PrisonDenied,
    }
    sealed class Line
    {
        public string Speaker = "";
        public string Text = "";
        public bool Player;
    }

    static Humanoid? actor;
    static Character? subject;
    static SquadAgent? partner;
    static Stage stage;
    static readonly List<Line> history = new();
    static Vector2 scroll;
    static GUIStyle? textStyle;
    static GUIStyle? nameStyle;
    static GUIStyle? textStyleButton;
    /// <summary>
    /// Set to a random 0–2 on Open and incremented on each ask, so repeated questions pass
    /// successive indexes to the lore providers.
    /// </summary>
    static int factionAnswer;
    static int biomeAnswer;
    /// <summary>
    /// True only when Open found no pause already requested, so Close releases just a pause this
    /// class took.
    /// </summary>
    static bool ownsPause;
    /// <summary>
    /// Frame on which Escape closed the dialogue. Later calls in that same frame still report the
    /// key as consumed, even though Visible is already false.
    /// </summary>
    static int escapeFrame = -1;
    static int prisonVariant;
    static int prisonIndex;
    static PrisonDialogueStory.Step? prisonStep;

    /// <summary>
    /// Unity's overloaded bool treats destroyed participants as absent.
    /// </summary>
    public static bool Visible => actor && subject;
    static string Name(Character body) =>
        body is Player player ? player.GetPlayerName() : body.m_name;

    /// <summary>
    /// Keeps both participants in place while the conversation is open and
    /// neither is dead, attacking, incapacitated or fighting.
    /// </summary>
    public static bool Holds(Character body) =>
        Visible && (body == actor || body == subject) && !body.IsDead() &&
        !body.InAttack() && !BodyHealth.Incapacitated(body) &&
        body.GetComponent<SquadAgent>()?.CombatTarget == null;

    static bool LiveTarget(Character? target) =>
        target && !target.IsDead() && !BodyHealth.Incapacitated(target) &&
        !PrisonerCustody.Held(target);

    /// <summary>
    /// A body counts as in combat in two cases. First, it is attacking or has a live target.
    /// Second, any other free, living character targets it: as a SquadAgent combat target, as a
    /// MonsterAI target, or as the intended victim of an attack in progress. Bodies held by the
    /// player skip only the first test. The scan visits every character.
    /// </summary>
    public static bool InCombat(Character? body)
    {
        if (!body) return false;
        bool hostageCommand = PrisonerCustody.PlayerHeld(body);
        if (!hostageCommand && (body.InAttack() ||
            LiveTarget(body.GetComponent<SquadAgent>()?.CombatTarget) ||
            (body == Player.m_localPlayer &&
             LiveTarget(Plugin.Instance?.SurvivorCombatTarget)))) return true;

        foreach (var other in Character.GetAllCharacters())
        {
            if (!other || other == body || other.IsDead() ||
                BodyHealth.Incapacitated(other) ||
                PrisonerCustody.Held(other)) continue;
            var npc = other.GetComponent<SquadAgent>();
            if (npc?.CombatTarget == body ||
                other.GetComponent<MonsterAI>()?.GetTargetCreature() == body ||
                (other.InAttack() && CombatDirector.IntendedVictim(other) == body)) return true;
        }
        return false;
    }

    public static void Open(Humanoid speaker, Character listener)
    {
        // Only a living, capable player-side speaker can start a conversation, and never with
        // itself.
        if (!speaker || !listener || speaker == listener ||
            !HumanFactions.PlayerSide(speaker) || speaker.IsDead() ||
            listener.IsDead() ||
            BodyHealth.Incapacitated(speaker) || BodyHealth.Incapacitated(listener)) return;
        if (InCombat(speaker) || InCombat(listener))
        {
            Plugin.Instance?.MedicalNotice(
                ModText.Get("Não é possível conversar durante o combate."),
                speaker, false);
            return;
        }
        var target = listener.GetComponent<SquadAgent>();
        // Hostile agents refuse to talk unless the player holds them prisoner.
        if (target && target.Hostile && !PrisonerCustody.PlayerHeld(listener))
        {
            Plugin.Instance?.MedicalNotice(ModText.Get("Afaste-se!"), listener, true);
            return;
        }
        // Opening requires 3 units of distance or less, while Tick closes at more than 5. Small
        // moves after opening therefore do not end the talk.
        if (Vector3.Distance(speaker.transform.position, listener.transform.position) > 3f) return;

        // Closing first unsubscribes the previous pair and releases its pause. Without this, their
        // Damaged handlers would stay attached once the fields are overwritten.
        Close();
        BaseMarket.Close();
        if (InventoryGui.IsVisible()) NativeInventoryBridge.CancelWindow();
        actor = speaker;
        subject = listener;
        partner = target;
        stage = Stage.Topics;
        scroll = Vector2.zero;
        history.Clear();
        factionAnswer = UnityEngine.Random.Range(0, 3);
        biomeAnswer = UnityEngine.Random.Range(0, 3);
        actor.m_onDamaged += Damaged;
        subject.m_onDamaged += Damaged;
        ownsPause = !TacticalPause.Requested;
        if (ownsPause) TacticalPause.Hold();

        Add(false, PrisonerCustody.PlayerHeld(listener)
            ? "O que você quer de mim agora?"
            : "Saudações. O que você quer saber?");
    }
    static void Add(bool player, string text)
    {
        // History is capped at 40 lines; the oldest line is dropped first.
        if (history.Count >= 40) history.RemoveAt(0);
        history.Add(new Line {Speaker = Name(player ? actor! : subject!), Text = text, Player = player});
        // GUILayout clamps the oversized scroll value, so the next Draw shows the newest line.
        scroll.y = float.MaxValue;
    }
    static void Damaged(float amount, Character attacker)
    {
        // Any positive damage to either participant ends the conversation. Zero-damage hits do
        // not.
        if (amount > 0f) Close();
    }
    public static void Close()
    {
        if (actor)
        {
            actor!.m_onDamaged -= Damaged;
            actor.GetComponent<SquadAgent>()?.EndConversation();
        }
        if (subject)
        {
            subject.m_onDamaged -= Damaged;
            subject.GetComponent<SquadAgent>()?.EndConversation();
        }
        actor = null;
        subject = null;
        partner = null;
        prisonStep = null;
        history.Clear();
        scroll = Vector2.zero;
        if (ownsPause)
        {
            ownsPause = false;
            TacticalPause.Release();
        }
    }

    public static bool ConsumeEscape()
    {
        // A second caller in the same frame also sees Escape as consumed, so Tick and the Menu
        // prefix cannot both act on one press.
        if (escapeFrame == Time.frameCount) return true;
        // While the console is open, Escape is left to it.
        if (Visible && !Console.IsVisible() && Input.GetKeyDown(KeyCode.Escape))
        {
            Close();
            escapeFrame = Time.frameCount;
            return true;
        }
        return false;
    }

    public static void Tick()
    {
        if (ConsumeEscape()) return;
        if (!Visible)
        {
            // A participant destroyed while the pause was held leaves Visible false but ownsPause
            // true. Close still releases the pause.
            if (ownsPause) Close();
            return;
        }
        // While the subject is the player's prisoner, the subject's own attacks and the partner's
        // hostility do not end the talk.
        bool hostageCommand = PrisonerCustody.PlayerHeld(subject);
        if (!Plugin.Ready || actor!.IsDead() || subject!.IsDead() ||
            BodyHealth.Incapacitated(actor) || BodyHealth.Incapacitated(subject) ||
            actor.InAttack() || (!hostageCommand && subject.InAttack()) ||
            (partner && !hostageCommand && (partner.Hostile || partner.CombatTarget)) ||
            actor.GetComponent<SquadAgent>()?.CombatTarget ||
            InventoryGui.IsVisible() || BaseMarket.Visible ||
            Vector3.Distance(actor.transform.position, subject.transform.position) > 5f) Close();
    }
    /// <summary>
    /// The button shows the translated label, but history stores the raw label, which Draw
    /// translates when rendering.
    /// </summary>
    static bool Choose(string label)
    {
        if (!GUILayout.Button(ModText.Get(label),
                new[] { GUILayout.Height(32f) })) return false;
        Add(true, label);
        return true;
    }

    /// <summary>
    /// The checks run in a fixed order: the prisoner path first, then restrictions, then a prior
    /// agreement (straight to Offer), then a pending cooldown. Only after all of these does the
    /// Reason stage open.
    /// </summary>
    static void Recruitment()
    {
        Add(true, ModText.Get("Você se juntaria ao meu grupo?"));
        if (PrisonerCustody.PlayerHeld(subject))
        {
            // Begin picks prisonVariant, or refuses with a reply and leaves the stage at Topics.
            if (!PrisonRecruitment.Begin(partner!, out prisonVariant, out var prisonReply))
            {
                Add(false, prisonReply);
                return;
            }
            prisonIndex = 0;
            prisonStep = PrisonDialogueStory.Build(
                partner!.FactionId, prisonVariant, prisonIndex, ModText.Get);
            Add(false, prisonStep.Prompt);
            stage = Stage.Prison;
            return;
        }

        string? restriction = DialogueRecruitment.Restriction(partner!);
        if (restriction != null) { Add(false, restriction); return; }
        if (DialogueRecruitment.Agreed(partner!))
        {
            Add(false, DialogueRecruitment.Offer(partner!));
            stage = Stage.Offer;
            return;
        }
        if (DialogueRecruitment.Remaining(partner!) > 0L)
        {
            Add(false, "Já conversamos sobre isso. Minha resposta não mudou. Volte outro dia.");
            return;
        }

        Add(false, "A estrada já me trouxe problemas suficientes. Por que eu deveria seguir com vocês?");
        stage = Stage.Reason;
    }

    public static void Draw()
    {
        if (!Visible || !Plugin.Ready) return;
        // Styles are built lazily here because GUI.skin is only usable during OnGUI.
        if (textStyle == null)
        {
            textStyle = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = 14 };
            textStyle.normal.textColor = new Color(0.94f, 0.94f, 0.9f);
            nameStyle = new GUIStyle(textStyle) { fontStyle = FontStyle.Bold };
            textStyleButton = new GUIStyle(GUI.skin.button) { wordWrap = true, fontSize = 13 };
        }
        // On a 600-pixel-wide screen the window is 576 wide, leaving a 12-pixel margin on each
        // side.
        float width = Mathf.Min(620, Screen.width - 24);
        float height = Mathf.Min(530, Screen.height - 32);
        Rect window = new((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
        // Depth and colours are saved here and restored at the end of Draw, so other GUI code is
        // unaffected.
        int depth = GUI.depth;
        Color color = GUI.color, background = GUI.backgroundColor;
        // A lower depth draws this window above other IMGUI layers.
        GUI.depth = -60;
        GUI.color = Color.white;
        GUI.backgroundColor = new Color(0.08f, 0.08f, 0.07f, 1f);
        GUI.Box(window, "");
        GUI.backgroundColor = background;

        GUILayout.BeginArea(new Rect(window.x + 16, window.y + 12, window.width - 32, window.height - 24));
        GUILayout.Label(Name(subject!) + ModText.Get(" • Nv ") +
            (Individual.Of(subject!)?.Data?.Level ?? subject!.GetLevel()), nameStyle);
        GUILayout.Label(HumanFactions.Summary(subject!), textStyle);
        GUILayout.Space(8);
        scroll = GUILayout.BeginScrollView(scroll, GUILayout.ExpandHeight(true));
        foreach (var line in history)
        {
            var old = GUI.color;
            GUI.color = line.Player ? new Color(0.5f, 0.85f, 0.95f) : Color.white;
            GUILayout.Label(line.Speaker, nameStyle);
            GUI.color = old;
            GUILayout.Label(ModText.Get(line.Text), textStyle);
            GUILayout.Space(10);
        }
        GUILayout.EndScrollView();
        GUILayout.Space(8);

        switch (stage)
        {
            case Stage.Topics:
                if (Choose("Me fale sobre a sua facção."))
                    Add(false, DialogueLore.Faction(HumanFactions.Id(subject!), factionAnswer++));
                if (Choose("Me fale sobre este bioma."))
                    Add(false, PrisonerCustody.PlayerHeld(subject)
                        ? PrisonDialogueStory.HostileBiome(biomeAnswer++)
                        : DialogueLore.Biome(FactionSpawns.Biome(WorldGenerator.instance.GetBiome(subject!.transform.position)),
                            biomeAnswer++));
                // Listeners without a SquadAgent, and agents already recruited, get only the lore
                // topics.
                if (partner && !partner!.Recruited && GUILayout.Button(
                    ModText.Get("Você se juntaria ao meu grupo?"), new[] { GUILayout.Height(32f) }))
                    Recruitment();
                break;
            case Stage.Reason:
                // Both buttons are evaluated before the test. Writing them inline with || would
                // short-circuit and skip drawing the second button. Either choice leads to
                // Confirm.
                bool safety = Choose("Podemos proteger uns aos outros na estrada.");
                bool coin = Choose("Seu trabalho merece um pagamento justo.");
                if (safety || coin)
                {
                    Add(false, "Pode ser. Mas preciso ter certeza de que você está falando sério. Não vou arriscar minha vida por uma promessa vazia.");
                    stage = Stage.Confirm;
                }
                if (GUILayout.Button(ModText.Get("Deixe para outra hora."),
                    new[] { GUILayout.Height(28f) }))
                {
                    Add(true, ModText.Get("Deixe para outra hora."));
                    Add(false, ModText.Get("Como quiser."));
                    stage = Stage.Topics;
                }
                break;
            case Stage.Confirm:
                if (partner) GUILayout.Label(ModText.Get("Chance de aceitar: ") +
                    DialogueRecruitment.Chance(partner!).ToString("F0") + "%", textStyle);
                if (Choose("Minha proposta é séria. Vamos seguir juntos?"))
                {
                    bool accepted = DialogueRecruitment.TryConvince(partner!, out var answer);
                    Add(false, answer);
                    // A failed attempt returns to Topics; the answer text carries the reason.
                    stage = accepted ? Stage.Offer : Stage.Topics;
                }
                if (GUILayout.Button(ModText.Get("Ainda preciso pensar."), new[] { GUILayout.Height(28f) }))
                {
                    Add(true, ModText.Get("Ainda preciso pensar."));
                    stage = Stage.Topics;
                }
                break;
            case Stage.Prison:
                // If the prisoner stops being eligible mid-story, the story ends and the stage
                // returns to Topics.
                if (!PrisonRecruitment.Eligible(partner) || prisonStep == null)
                {
                    Add(false, "Não podemos continuar essa conversa agora.");
                    stage = Stage.Topics;
                    break;
                }
                // prisonIndex runs from 0 to 3, shown as 1 / 4 through 4 / 4.
                GUILayout.Label(ModText.Get("Convencimento • ") +
                    (prisonIndex + 1) + " / 4", textStyle);
                int selected = -1;
                for (int i = 0; i < prisonStep.Answers.Length; i++)
                    if (GUILayout.Button(ModText.Get(prisonStep.Answers[i]),
                        textStyleButton, new[] { GUILayout.MinHeight(34f) })) selected = i;
                if (selected >= 0)
                {
                    Add(true, prisonStep.Answers[selected]);
                    // Any wrong answer refuses the recruitment at once. Correct answers at steps
                    // 0–2 build the next prompt, and a correct fourth answer calls Finish. For
                    // example, answering correct, correct, then wrong gives Refusal(2) and
                    // PrisonDenied.
                    if (selected != prisonStep.Correct)
                    {
                        PrisonRecruitment.Refuse(partner!);
                        Add(false, PrisonDialogueStory.Refusal(prisonIndex));
                        stage = Stage.PrisonDenied;
                    }
                    else if (prisonIndex < 3)
                    {
                        prisonIndex++;
                        prisonStep = PrisonDialogueStory.Build(
                            partner!.FactionId, prisonVariant, prisonIndex, ModText.Get);
                        Add(false, prisonStep.Prompt);
                    }
                    else
                    {
                        bool converted = PrisonRecruitment.Finish(partner!, actor!, out var reply);
                        Add(false, reply);
                        stage = converted ? Stage.Topics : Stage.PrisonDenied;
                    }
                }
                break;
            case Stage.Offer:
                // A partner recruited elsewhere, or destroyed, drops the offer back to Topics.
                if (!partner || partner!.Recruited) { stage = Stage.Topics; break; }
                int cost = partner!.RecruitmentCost;
                int purse = actor!.GetInventory().CountItems("$item_coins", -1, true);
                GUILayout.Label(ModText.Get("Moedas de ") + Name(actor!) + ": " + purse, textStyle);
                bool old = GUI.enabled;
                // The button is disabled when the coins fall short of the cost. The previous
                // enabled state is restored after the button is drawn.
                GUI.enabled = old && purse >= cost;
                if (GUILayout.Button(ModText.Get("Recrutar — ") + cost + ModText.Get(" moedas"), new[] { GUILayout.Height(34f) }))
                {
                    Add(true, "Combinado. Aqui estão as moedas.");
                    string result = partner!.RecruitBy(actor!);
                    // RecruitBy's message is shown only when recruitment did not take effect.
                    Add(false, partner!.Recruited ? "Conte comigo. Vamos seguir juntos." : result);
                    if (partner!.Recruited) stage = Stage.Topics;
                }
                GUI.enabled = old;
                if (GUILayout.Button(ModText.Get("Podemos falar de outra coisa?"), new[] { GUILayout.Height(28f) })) stage = Stage.Topics;
                break;
            case Stage.PrisonDenied:
                // No further choices remain; only the close button below is drawn.
                break;
        }
        if (GUILayout.Button(ModText.Get("Encerrar conversa [Esc]"), new[] { GUILayout.Height(30f) })) Close();
        GUILayout.EndArea();
        GUI.depth = depth; GUI.color = color; GUI.backgroundColor = background;
    }
}

/// <summary>Consumes Escape before native menus.</summary>
[HarmonyPatch(typeof(Menu), "Update")]
internal static class DialogueEscape
{
    /// <summary>
    /// Returning false skips Menu.Update when the dialogue or the market consumed Escape. The
    /// market is asked only if the dialogue did not consume it.
    /// </summary>
    static bool Prefix() => !NpcDialogue.ConsumeEscape() && !BaseMarket.ConsumeEscape();
}
