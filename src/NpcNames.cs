/*
 * Picks names deterministically from fixed tables. A group string is hashed, and the hash sets a
 * start index and a step that is coprime with the pool size; a slot number then walks that step
 * from the start. The same group, slot and pool always give the same name, and different slots of
 * one group land on different entries. An optional used set makes the walk skip names already
 * taken. Female and Male split All between them, and IsFemale checks membership in Female.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace ValheimSquad {
  /// <summary>
  /// Deterministic name picking. A group hash chooses a slot permutation over
  /// fixed name tables, so the same group and slot always give the same name.
  /// </summary>
  public static class NpcNames {
    public static readonly string[] All = new[] {
      "Astrid","Bjorn","Eirik","Freya","Gunnar","Hakon","Ingrid","Ivar","Leif",
      "Ragna","Sigrid","Sven","Thora","Torsten","Ulf","Yrsa","Solveig","Rurik",
      "Helga","Sten","Alva","Vidar","Agnar","Alf","Alrik","Anders","Anund",
      "Arne","Arvid","Asbjorn","Asgeir","Asmund","Atle","Audun","Baldur",
      "Bardi","Berg","Bersi","Birger","Bjarne","Bjarke","Bodvar","Bork",
      "Bragi","Brand","Brynjulf","Dag","Dagfinn","Egil","Eilif","Einar",
      "Eindride","Eivind","Erlend","Erling","Eskil","Esben","Even","Falk",
      "Finn","Fjolnir","Folke","Frode","Geir","Gisli","Gorm","Grim",
      "Gudmund","Gunnlaug","Halfdan","Hallbjorn","Hallgrim","Hallvard",
      "Halsten","Harald","Hastein","Hedin","Helge","Hemming","Henrik",
      "Herjolf","Hjalmar","Hjorleif","Hogne","Holger","Hrafn","Hrani","Hrolf",
      "Hroar","Ingmar","Ingolf","Ingvar","Isak","Jarl","Jens","Jorund","Kari",
      "Ketil","Kjartan","Knut","Kol","Kolbein","Kolbjorn","Koll","Konrad",
      "Lage","Lars","Loki","Magne","Njall","Odd","Oddmund","Olaf","Orvar",
      "Osvald","Ottar","Ragnar","Ragnvald","Rolf","Rune","Sigmund","Sigurd",
      "Skarde","Skjold","Snorri","Steinar","Stig","Styrbjorn","Sune","Svein",
      "Thoralf","Thorgeir","Thorgrim","Thorkel","Thorleif","Thorvald","Toke",
      "Trygve","Trym","Ulfar","Valdemar","Vebjorn","Viggo","Vigmund",
      "Yngvar","Yngve","Aase","Agda","Agnes","Aina","Alda","Alfhild","Alfrida",
      "Alma","Anja","Arnbjorg","Arndis","Arnfrid","Asa","Asdis","Aslaug","Asta",
      "Aud","Audhild","Bergdis","Bergljot","Birgit","Bodil","Borghild","Brynhild",
      "Dagmar","Dagny","Disa","Edda","Eira","Eldrid","Elin","Embla","Erna",
      "Estrid","Freyja","Frida","Gerd","Gro","Gudrun","Gunhild","Gunnvor","Gyda",
      "Halla","Halldis","Hallfrid","Hedda","Herdis","Hilda","Hildur","Hjordis",
      "Ida","Idun","Inga","Ingeborg","Ingegerd","Inger","Ingfrid","Ingunn",
      "Jorunn","Kara","Katla","Kirsten","Liv","Ljot","Magnhild","Maren","Nanna",
      "Oda","Oddrun","Olga","Olof","Ragnhild","Ranveig","Rannveig","Runa",
      "Saga","Signe","Signy","Sigrun","Siv","Skadi","Snaefrid","Sol","Solfrid",
      "Svanhild","Thordis","Thorgunn","Thorhild","Tora","Torborg","Tordis",
      "Torfrid","Torunn","Tove","Tyra","Unn","Urd","Valdis","Vigdis","Vilma"
    };

    /// <summary>
    /// Female holds every name at index 146 or later, plus the ten listed names, minus Olof and
    /// Ljot. Male is whatever of All remains, so each name falls in exactly one of the two pools.
    /// </summary>
    public static readonly string[] Female = All.Where((name, index) => index >= 146 ||
            new[] {
              "Astrid","Freya","Ingrid","Ragna","Sigrid","Thora","Yrsa","Solveig","Helga","Alva"
            }.Contains(name))
      .Where(name => name != "Olof" && name != "Ljot").ToArray();
    public static readonly string[] Male = All.Except(Female).ToArray();

    public static bool IsFemale(string name) => Array.IndexOf(Female, name) >= 0;

    /// <summary>
    /// Mixes each character into a 32-bit value by XOR and then multiply, with uint arithmetic
    /// wrapping on overflow. A null text hashes the same as an empty one.
    /// </summary>
    static uint Hash(string text) {
      uint value = 2166136261;
      string source = text ?? "";
      for (int index = 0; index < source.Length; index++) {
        char character = source[index];
        value ^= character;
        value *= 16777619;
      }
      return value;
    }

    /// <summary>
    /// Euclid's remainder loop, used only to test whether a step is coprime with the pool size.
    /// </summary>
    static int Gcd(int a, int b) {
      while (b != 0) { int remainder = a % b; a = b; b = remainder; }
      return a;
    }

    public static string Pick(string group, int slot, ISet<string> used = null)
      => PickFrom(All, group, slot, used);

    /// <summary>
    /// Same walk as the other overload, restricted to the Female or Male pool.
    /// </summary>
    public static string Pick(string group, int slot, bool female, ISet<string> used=null)
      => PickFrom(female ? Female : Male, group, slot, used);

    /// <summary>
    /// Worked example: pool length 10, hash%10 = 3, (hash&gt;&gt;8)%9 = 5. That gives start 3 and
    /// step 6. gcd(6,10) = 2, so step becomes 6%9+1 = 7, which is coprime. Slot 2 then gives index
    /// (3+2*7)%10 = 7. If pool[7] is in used, the walk moves on to (7+7)%10 = 4.
    /// </summary>
    static string PickFrom(string[] pool, string group, int slot, ISet<string> used) {
      uint hash=Hash(group);
      int start=(int)(hash%(uint)pool.Length);
      int step=1+(int)((hash>>8)%(uint)(pool.Length-1));
      while(Gcd(step,pool.Length)!=1) step=step%(pool.Length-1)+1; // full permutation
      // The long cast keeps slot*step from overflowing int before the modulo. A negative slot is
      // treated as slot 0.
      int index=(int)((start+(long)Math.Max(0,slot)*step)%pool.Length);
      // Because step is coprime with the length, pool.Length steps visit every entry exactly once.
      // The exception is therefore reached only when used already contains every name in the pool.
      for(int offset=0;offset<pool.Length;offset++){
        string candidate=pool[index];
        if(used==null||!used.Contains(candidate))return candidate;
        index=(index+step)%pool.Length;
      }
      throw new InvalidOperationException("Lista de nomes esgotada neste grupo.");
    }
  }
}
