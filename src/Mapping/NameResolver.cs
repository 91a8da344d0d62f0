/*
 * Maps a clip name to a file in an AudioBank. It first tries an exact lowercase lookup, with and
 * without the extension, and then falls back to weighted token matching. The constructor tokenizes
 * every bank file name once and builds an inverted index from token to files. Resolve tokenizes
 * the clip name the same way and adds weights into a shared score table for literal token hits and
 * for hits on hand-written synonym targets. Each candidate's score is then normalized by the
 * clip's maximum possible score and by the file's token count. The best normalized score wins only
 * if it reaches 0.34, and VariantsOf expands a resolved file to its bank group.
 */
using System;
using System.Collections.Generic;
using System.Text;
using OGSoundRemaster.Audio;

namespace OGSoundRemaster.Mapping;

public sealed class NameResolver
{
    private readonly AudioBank _bank;
    /// <summary>
    /// Token to the files whose tokenized name contains it; a file is listed once per occurrence of
    /// the token in its name.
    /// </summary>
    private readonly Dictionary<string, List<BankFile>> _tokenIndex = new(StringComparer.Ordinal);
    /// <summary>
    /// Tokens of each file keyed by Id; Resolve uses their count to penalize long names.
    /// </summary>
    private readonly Dictionary<int, string[]> _fileTokens = new();
    /// <summary>
    /// Per-call score table keyed by file Id, shared by every Resolve call on this instance and
    /// cleared at the start of each, so calls on one instance must not overlap.
    /// </summary>
    private readonly Dictionary<int, float> _scores = new(128);

    /// <summary>
    /// Both indexes reflect bank.Files as it is here; nothing rebuilds them afterwards.
    /// </summary>
    public NameResolver(AudioBank bank)
    {
        _bank = bank;
        for (var i = 0; i < bank.Files.Count; i++)
        {
            var f = bank.Files[i];
            var toks = Tokenize(f.Name);
            // If two files share an Id, the later file's tokens replace the earlier's here, while
            // both files stay in the token index.
            _fileTokens[f.Id] = toks;
            for (var j = 0; j < toks.Length; j++)
            {
                if (!_tokenIndex.TryGetValue(toks[j], out var list))
                {
                    list = new List<BankFile>(4);
                    _tokenIndex[toks[j]] = list;
                }
                // A name that yields the same token twice lists the file twice, so Accumulate
                // credits it twice for one matching clip token.
                list.Add(f);
            }
        }
    }

    /// <summary>
    /// Splits on separators and camel-case boundaries, lowercases, and then filters. For example,
    /// "Walk_Grass02.wav" gives raw "walk", "grass02", "wav"; "wav" is a stop word, and "grass02"
    /// also contributes its stem, so the result is walk, grass, grass02.
    /// </summary>
    public static string[] Tokenize(string name)
    {
        // An empty array makes Resolve give up after its exact lookups.
        if (string.IsNullOrEmpty(name)) return Array.Empty<string>();
        var raw = new List<string>(6);
        var sb = new StringBuilder(24);
        for (var i = 0; i < name.Length; i++)
        {
            var ch = name[i];
            if (ch == '_' || ch == '-' || ch == ' ' || ch == '.' || ch == '/' || ch == '\\' ||
                ch == '(' || ch == ')' || ch == '[' || ch == ']' || ch == '#' || ch == '+')
            {
                // Separators end the current token and are never kept, so runs like "__" produce
                // no empty tokens.
                if (sb.Length > 0) { raw.Add(sb.ToString()); sb.Clear(); }
                continue;
            }
            // A capital after a non-capital starts a new token, while a run of capitals stays
            // together: "GunShot" gives "gun", "shot", and "MP40Fire" gives "mp40", "fire". Since
            // sb is non-empty, i is at least 1 and the previous character was appended, not a
            // separator.
            if (sb.Length > 0 && char.IsUpper(ch) && !char.IsUpper(name[i - 1]))
            {
                raw.Add(sb.ToString()); sb.Clear();
            }
            // Lowercasing keeps tokens comparable, under the ordinal comparers, with the lowercase
            // Stop entries and Synonyms keys.
            sb.Append(char.ToLowerInvariant(ch));
        }
        if (sb.Length > 0) raw.Add(sb.ToString());

        var outToks = new List<string>(raw.Count);
        for (var i = 0; i < raw.Count; i++)
        {
            var t = raw[i];
            if (t.Length == 0) continue;
            var allDigits = true;
            for (var k = 0; k < t.Length; k++) if (t[k] < '0' || t[k] > '9') { allDigits = false; break; }
            // Pure numbers such as "02" are dropped entirely.
            if (allDigits) continue;
            // The stop list is checked on the whole token here, before any trailing digits are
            // stripped.
            if (Stop.Contains(t)) continue;
            var end = t.Length;
            while (end > 0 && t[end - 1] >= '0' && t[end - 1] <= '9') end--;
            // The stem must keep at least 3 characters, so "mp40" or "c4" stays whole. Otherwise
            // both the stem and the full token are kept, so "walk01" can match bank tokens "walk"
            // and "walk01".
            if (end >= 3 && end < t.Length)
            {
                var stem = t[..end];
                // A stem that is a stop word is dropped, while its full token survives: "loop2"
                // yields only "loop2".
                if (!Stop.Contains(stem)) outToks.Add(stem);
                outToks.Add(t);
            }
            else
            {
                outToks.Add(t);
            }
        }
        return outToks.ToArray();
    }

    /// <summary>
    /// The confidence is 10 for an exact name hit, the normalized relevance for a token match, and
    /// 0 whenever null is returned.
    /// </summary>
    public BankFile? Resolve(string clipName, out float confidence)
    {
        confidence = 0f;
        if (string.IsNullOrEmpty(clipName)) return null;

        var lower = clipName.ToLowerInvariant();
        var direct = _bank.Get(lower);
        if (direct != null) { confidence = 10f; return direct; }
        var dot = lower.LastIndexOf('.');
        // Requiring dot > 0 means a name whose only dot is its first character is not cut to an
        // empty key; "Fire.wav" is retried as "fire".
        if (dot > 0)
        {
            direct = _bank.Get(lower[..dot]);
            if (direct != null) { confidence = 10f; return direct; }
        }

        // The original clipName is tokenized rather than lower, because lowercasing first would
        // erase the camel-case boundaries Tokenize splits on.
        var toks = Tokenize(clipName);
        if (toks.Length == 0) return null;

        _scores.Clear();
        float maxPossible = 0f;
        for (var i = 0; i < toks.Length; i++)
        {
            var tok = toks[i];
            // descriptive tokens are discriminating; tiny tokens are near-noise
            var specificity = tok.Length >= 5 ? 1.4f : tok.Length >= 3 ? 1.0f : 0.5f;
            // Multiplied by 3 below, this is the score a file would get if every clip token hit it
            // literally.
            maxPossible += specificity;
            // A literal token hit weighs 3 per unit of specificity, and a synonym hit weighs 2.2,
            // shared among the synonym's underscore-separated parts, as file names are split on
            // '_'. A synonym that maps to itself adds both.
            Accumulate(tok, specificity * 3f);

            // For clip token "garand" (specificity 1.4), files with token "garand" get 4.2 from
            // the literal hit. The synonym "m1_garand" then gives 1.54 to files with "m1" and 1.54
            // to files with "garand".
            if (Synonyms.TryGetValue(tok, out var syns))
                for (var s = 0; s < syns.Length; s++)
                {
                    var parts = syns[s].Split('_');
                    // Each part is matched on its own, so a file must contain every part to
                    // collect the synonym's full 2.2 share.
                    foreach (var part in parts) Accumulate(part, specificity * 2.2f / parts.Length);
                }
        }

        // An empty table means no clip token or synonym part equals any bank file token.
        if (maxPossible <= 0f || _scores.Count == 0) return null;

        BankFile? best = null;
        var bestRel = 0f;
        foreach (var kv in _scores)
        {
            var f = _bank.Files[kv.Key];
            var toksFile = _fileTokens[f.Id];
            // Dice-like similarity: reward coverage of clip tokens minus file slack
            var denom = maxPossible * 3f + toksFile.Length * 0.8f;
            // Example: clip "Fire" has maxPossible 1.0. A file named just "fire" scores 3 / (3 +
            // 0.8) ≈ 0.79, and a five-token file containing "fire" scores 3 / 7 ≈ 0.43. Synonym
            // bonuses can push rel above 1.
            var rel = kv.Value / Math.Max(1f, denom);
            // The strict comparison keeps the earlier of tied candidates in the table's
            // enumeration order.
            if (rel > bestRel) { bestRel = rel; best = f; }
        }

        // Continuing the example, a ten-token file whose only hit is "fire" reaches 3 / 11 ≈ 0.27
        // and is rejected.
        if (best == null || bestRel < 0.34f) return null;
        confidence = bestRel;
        return best;
    }

    /// <summary>
    /// Adds the weight once per listing of the token, for each file in the index; a token no file
    /// has adds nothing.
    /// </summary>
    private void Accumulate(string token, float weight)
    {
        if (!_tokenIndex.TryGetValue(token, out var list)) return;
        for (var i = 0; i < list.Count; i++)
        {
            var id = list[i].Id;
            _scores.TryGetValue(id, out var s);
            _scores[id] = s + weight;
        }
    }

    /// <summary>
    /// Returns the bank's group for the file's GroupKey. When that group is empty, it returns a new
    /// single-item list holding the file itself, so a non-null file always yields at least one
    /// entry.
    /// </summary>
    public List<BankFile> VariantsOf(BankFile f)
    {
        if (f == null) return AudioBank.Empty;
        var g = _bank.Group(f.GroupKey);
        return g.Count > 0 ? g : new List<BankFile>(1) { f };
    }

    /// <summary>
    /// Keys and values are compared ordinally against lowercase tokens. A value, or each part of it
    /// between underscores, only scores when it equals a whole token of some bank file.
    /// </summary>
    private static readonly Dictionary<string, string[]> Synonyms = new(StringComparer.Ordinal)
    {
        // weapons / gunfire
        { "gunshot", new[]{ "fire" } },{ "shot", new[]{ "fire" } },{ "shoot", new[]{ "fire" } },{ "firing", new[]{ "fire" } },{ "muzzle", new[]{ "fire" } },
        { "reload", new[]{ "rld" } },{ "reloading", new[]{ "rld" } },{ "cock", new[]{ "rld" } },{ "bolt", new[]{ "rld" } },{ "empty", new[]{ "rld" } },
        { "thompson", new[]{ "tmp" } },{ "smg", new[]{ "tmp", "mp40" } },
        { "garand", new[]{ "m1_garand" } },{ "m1", new[]{ "m1_garand" } },
        { "k98", new[]{ "kar98" } },{ "mauser", new[]{ "kar98" } },
        { "springfield", new[]{ "m1903a4" } },{ "sniper", new[]{ "m1903a4" } },
        { "colt", new[]{ "colt45" } },{ "pistol", new[]{ "colt45", "waltherp38" } },{ "p38", new[]{ "waltherp38" } },{ "walther", new[]{ "waltherp38" } },{ "luger", new[]{ "waltherp38" } },
        { "bazooka", new[]{ "m1a1" } },{ "panzerfaust", new[]{ "panzerschreck" } },
        { "machinegun", new[]{ "mg42" } },{ "mg", new[]{ "mg42" } },
        { "rifle", new[]{ "kar98", "m1_garand" } },
        { "draw", new[]{ "draw" } },{ "equip", new[]{ "draw" } },{ "holster", new[]{ "draw" } },{ "unholster", new[]{ "draw" } },
        { "knife", new[]{ "knife" } },{ "melee", new[]{ "knife" } },{ "stab", new[]{ "knife" } },{ "slash", new[]{ "knife" } },
        { "tracer", new[]{ "fire" } },{ "casing", new[]{ "rld" } },
        { "impact", new[]{ "bullet_hit" } },{ "hit", new[]{ "bullet_hit" } },{ "ricochet", new[]{ "bullet_hit" } },{ "bullet", new[]{ "bullet_hit" } },

        // materials
        { "flesh", new[]{ "body" } },{ "blood", new[]{ "body" } },{ "gore", new[]{ "body" } },{ "meat", new[]{ "body" } },
        { "ground", new[]{ "dirt" } },{ "soil", new[]{ "dirt" } },{ "sand", new[]{ "dirt" } },{ "gravel", new[]{ "dirt", "rock" } },
        { "stone", new[]{ "rock" } },{ "concrete", new[]{ "rock" } },{ "brick", new[]{ "rock" } },
        { "steel", new[]{ "metal" } },{ "iron", new[]{ "metal" } },
        { "plank", new[]{ "wood" } },{ "crate", new[]{ "wood" } },
        { "barrel", new[]{ "metal" } },
        { "window", new[]{ "glass" } },{ "shatter", new[]{ "glass" } },

        // environment / explosions
        { "explosion", new[]{ "expl", "boom" } },{ "explode", new[]{ "expl", "boom" } },{ "blast", new[]{ "expl", "boom" } },{ "detonate", new[]{ "expl" } },{ "boom", new[]{ "boom", "expl" } },
        { "dynamite", new[]{ "tnt" } },{ "c4", new[]{ "tnt" } },{ "charge", new[]{ "tnt" } },{ "beep", new[]{ "tnt_beepshort", "controlbeep" } },
        { "timer", new[]{ "tic_toc" } },{ "tick", new[]{ "tic_toc" } },
        { "mortar", new[]{ "motars" } },{ "artillery", new[]{ "motars", "boombg" } },
        { "bomb", new[]{ "bombdrop" } },{ "shell", new[]{ "boombg" } },
        { "rocket", new[]{ "rocket" } },{ "missile", new[]{ "rocket" } },
        { "throw", new[]{ "grenade_throw" } },{ "bounce", new[]{ "grenade_bounce" } },

        // movement / footsteps
        { "footstep", new[]{ "walkl", "walkr" } },{ "step", new[]{ "walkl", "walkr" } },{ "foot", new[]{ "walkl", "walkr" } },{ "walk", new[]{ "walkl", "walkr" } },{ "run", new[]{ "walkl", "walkr" } },
        { "grass", new[]{ "foliage" } },{ "bush", new[]{ "foliage" } },{ "leaves", new[]{ "foliage" } },{ "vegetation", new[]{ "foliage" } },{ "brush", new[]{ "foliage" } },
        { "wade", new[]{ "wadinglp" } },{ "wading", new[]{ "wadinglp" } },{ "swim", new[]{ "swimminglp" } },
        { "land", new[]{ "hitground" } },{ "landing", new[]{ "hitground" } },{ "fall", new[]{ "hitground" } },

        // ambience
        { "ambience", new[]{ "wind" } },{ "ambient", new[]{ "wind" } },{ "breeze", new[]{ "wind" } },{ "gust", new[]{ "windgust" } },
        { "storm", new[]{ "thunder" } },{ "lightning", new[]{ "thunder" } },{ "rain", new[]{ "rain1lp" } },
        { "insect", new[]{ "cricket" } },{ "bug", new[]{ "cricket" } },
        { "bird", new[]{ "crow_caw", "seagull", "pigeon" } },{ "birds", new[]{ "birds_forest_day" } },{ "crow", new[]{ "crow_caw" } },{ "raven", new[]{ "braven" } },{ "gull", new[]{ "seagull" } },
        { "wave", new[]{ "wave_rock", "oceanwaves" } },{ "surf", new[]{ "oceanwaves" } },{ "ocean", new[]{ "oceanwaves" } },{ "sea", new[]{ "oceanwaves" } },
        { "stream", new[]{ "river" } },{ "creek", new[]{ "river" } },
        { "drip", new[]{ "water_dripslp" } },
        { "flame", new[]{ "firemedlp" } },{ "burning", new[]{ "firemedlp" } },{ "campfire", new[]{ "firemedlp" } },

        // vehicles
        { "engine", new[]{ "idle" } },{ "motor", new[]{ "idle" } },
        { "kubelwagen", new[]{ "jeep" } },{ "kubel", new[]{ "jeep" } },{ "car", new[]{ "jeep" } },
        { "opel", new[]{ "truck" } },{ "lorry", new[]{ "truck" } },
        { "motorcycle", new[]{ "bike" } },{ "motorbike", new[]{ "bike" } },
        { "uboat", new[]{ "uboat" } },{ "submarine", new[]{ "uboat" } },{ "boat", new[]{ "uboat" } },
        { "panzer", new[]{ "panzer4", "tank" } },{ "tiger", new[]{ "panzer4", "tank" } },{ "panther", new[]{ "panzer4", "tank" } },{ "sherman", new[]{ "shermanidlelp", "shermanfire" } },
        { "tread", new[]{ "tank" } },{ "track", new[]{ "tank" } },
        { "gear", new[]{ "gearshift" } },{ "shift", new[]{ "gearshift" } },{ "transmission", new[]{ "gearshift" } },
        { "brake", new[]{ "brake_squeek" } },{ "skid", new[]{ "vehicle_skid" } },{ "tire", new[]{ "vehicle_skid" } },
        { "crash", new[]{ "car_crash" } },{ "collision", new[]{ "car_crash" } },
        { "horn", new[]{ "buzzer" } },
        { "turret", new[]{ "turret" } },

        // aircraft
        { "plane", new[]{ "propplane", "planefly" } },{ "aircraft", new[]{ "propplane", "planefly" } },{ "airplane", new[]{ "propplane" } },{ "bomber", new[]{ "bomber2" } },{ "flyby", new[]{ "planefly" } },

        // animals
        { "dog", new[]{ "dog" } },{ "bark", new[]{ "dog_attack" } },{ "growl", new[]{ "dog_attack" } },{ "shepherd", new[]{ "dog" } },
        { "rat", new[]{ "rat" } },{ "rodent", new[]{ "rat" } },
        { "owl", new[]{ "owl_hoot" } },{ "frog", new[]{ "frog" } },
        { "chatter", new[]{ "chatter" } },{ "talk", new[]{ "chatter" } },{ "idle", new[]{ "idle" } },

        // doors / mechanisms
        { "door", new[]{ "door" } },{ "gate", new[]{ "door" } },
        { "creak", new[]{ "woodcreak", "metalcreak", "creakdock" } },
        { "click", new[]{ "clicksound" } },{ "button", new[]{ "clicksound" } },{ "select", new[]{ "clicksound" } },
        { "confirm", new[]{ "controlbeep" } },{ "cancel", new[]{ "controlbeep" } },
        { "menu", new[]{ "clicksound" } },{ "ui", new[]{ "clicksound" } },{ "hover", new[]{ "category" } },
        { "pickup", new[]{ "pickupitem", "pickupgun" } },{ "pick", new[]{ "pickupitem" } },{ "loot", new[]{ "pickupitem" } },
        { "drop", new[]{ "dropitem" } },{ "coin", new[]{ "coin" } },
        { "medkit", new[]{ "firstaid" } },{ "heal", new[]{ "firstaid" } },{ "bandage", new[]{ "firstaid" } },{ "health", new[]{ "firstaid" } },
        { "map", new[]{ "map" } },{ "binoculars", new[]{ "camera" } },{ "zoom", new[]{ "camera" } },{ "scope", new[]{ "camera" } },{ "photo", new[]{ "camera" } },
        { "flare", new[]{ "flare" } },
        { "radio", new[]{ "loudspeaker" } },{ "speaker", new[]{ "loudspeaker" } },{ "announce", new[]{ "loudspeaker" } },
        { "siren", new[]{ "airraid" } },{ "alarm", new[]{ "airraid" } },
        { "whistle", new[]{ "whistle01" } },{ "phone", new[]{ "phone_ring" } },{ "telephone", new[]{ "phone_ring" } },
        { "clock", new[]{ "grandclock" } },
        { "heartbeat", new[]{ "heartbeat" } },{ "heart", new[]{ "heartbeat" } },
        { "electric", new[]{ "electrichum7lp" } },{ "hum", new[]{ "electrichum7lp" } },
        { "windmill", new[]{ "windmilllp" } },
        { "lighthouse", new[]{ "lighthouselp" } },{ "foghorn", new[]{ "foghorn" } },{ "buoy", new[]{ "buoy1" } },
        { "power", new[]{ "power" } },{ "generator", new[]{ "power" } },
        { "flicker", new[]{ "bnflicker01" } },
        { "camera", new[]{ "camera" } },
    };

    /// <summary>
    /// Tokenize drops these from both bank names and clip names. Because they are dropped from bank
    /// names too, such words can never drive a match in either direction.
    /// </summary>
    private static readonly HashSet<string> Stop = new(StringComparer.Ordinal)
    {
        "sfx","sound","sounds","audio","clip","fx","the","new","old","a","an","of","and",
        "loop","looping","lp","oneshot","one","shot","var","variant","alt","copy","final",
        "wav","mp3","ogg","asset","default","temp","test","main","player","character","obj",
        "prefab","mix","master","stereo","mono","v","ver","version"
    };
}
