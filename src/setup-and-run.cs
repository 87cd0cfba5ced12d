/*
 * Turns timestamped game-log lines into timed dungeon and raid runs, with deaths, levels, loot and
 * combat data, and stores, exports and re-verifies those runs. RaceEngine is a line-by-line state
 * machine. A creation line by the player opens an Attempt, and the first entry into that zone
 * starts the clock. A completion message or the raid boss kill produces a Run, which keeps taking
 * loot until a leaving line. LogTail hands newly appended lines from a live log, and ReadLog
 * replays a whole file through a fresh engine. RunStore keeps runs in results.json with gzipped
 * combat reports beside it, and ReadPacket accepts imported runs only after replaying their
 * evidence to the same result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace IAmLegend {
 public sealed class RaceEngine {
  const string Finish = "You have completed the Dungeon Crawl and earned reward loot!";
  public readonly string Player;
  public readonly string Server;
  public bool SoloDeclared;
  public int DeclaredLevel;
  /// <summary>
  /// Level from the last accepted level-up line; null until one is seen or after a level loss, and
  /// then new attempts fall back to DeclaredLevel.
  /// </summary>
  int? knownLevel;
  /// <summary>
  /// Raw text of that level-up line, copied into a new attempt's evidence so a replay starts from
  /// the same level.
  /// </summary>
  string lastLevelLine;
  readonly Func<string, int, int> benchmark;
  /// <summary>
  /// The last finished Run, still receiving reward loot until a leaving line closes it.
  /// </summary>
  Run collecting;
  /// <summary>
  /// Incremented whenever the collecting run changes or a new run completes, including when it is
  /// only flagged with an issue.
  /// </summary>
  public int Revision { get; private set; }
  public Attempt Active { get; private set; }
  public DateTime Latest { get; private set; }
  public string Notice { get; private set; }
  /// <summary>
  /// Pet names taken from pet speech lines, matched case-insensitively and passed to Combat.Feed
  /// with the player name.
  /// </summary>
  readonly HashSet<string> pets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

  public RaceEngine(string player, string server, bool solo, int declaredLevel = 50, Func<string, int, int> benchmarkProvider = null) {
   Player = player;
   Server = server;
   SoloDeclared = solo;
   DeclaredLevel = declaredLevel;
   benchmark = benchmarkProvider ?? new Func<string, int, int>(Rules.DefaultBenchmark);
   Notice = "Waiting for a fresh instance.";
  }

  /// <summary>
  /// Player has no underscores and the server takes the rest, so "eqlog_Tank_Green_Test.log" gives
  /// player "Tank" and server "Green_Test"; any other file name throws.
  /// </summary>
  public static void Identity(string path, out string player, out string server) {
   Match name = Regex.Match(Path.GetFileName(path), "^eqlog_(?<player>[^_]+)_(?<server>.+)\\.(?:txt|log)$", RegexOptions.IgnoreCase);
   if (!name.Success) throw new InvalidDataException("Choose a game log named eqlog_Character_Server.txt so results can identify the player.");
   player = name.Groups["player"].Value;
   server = name.Groups["server"].Value;
  }

  /// <summary>
  /// The tier suffix is removed first because both patterns are anchored at the end: "Foo - Solo 2
  /// (Hard)" becomes "Foo - Solo" and then "Foo". In the other order the Solo label would not be at
  /// the end.
  /// </summary>
  public static string Zone(string value) {
   value = Tier.Replace(value, "");
   value = Regex.Replace(value, " - (?:Solo|Group|Raid)$", "", RegexOptions.IgnoreCase).Trim();
   if (value.Equals("The Permafrost Caverns", StringComparison.OrdinalIgnoreCase)) return "Permafrost Keep";
   return value;
  }

  /// <summary>
  /// Clears the attempt and the collecting run but keeps knownLevel, pets and Revision.
  /// </summary>
  public void Reset(string notice) {
   Active = null;
   collecting = null;
   Latest = DateTime.MinValue;
   Notice = notice;
  }

  /// <summary>
  /// Caps evidence at 20000 lines, the same count ReadPacket accepts. Once full, further lines are
  /// dropped and the attempt carries an issue.
  /// </summary>
  void Note(string line) {
   if (Active.Evidence.Count >= 20000) {
    Active.Issue = "Too many run events; evidence limit reached.";
    return;
   }
   Active.Evidence.Add(line);
  }

  /// <summary>
  /// Returns a Run only for the completion line itself; every other line yields null. Lines over
  /// 16384 characters or with an unparsable timestamp are ignored and do not move Latest.
  /// </summary>
  public Run Feed(string text) {
   if (text.Length > 16384) return null;
   text = text.TrimEnd('\r');
   Match line = Line.Match(text);
   if (!line.Success) return null;
   DateTime time;
   // The day of month is space-padded in the log, so "Mon Jan  5" is collapsed to "Mon Jan 5"
   // before exact parsing.
   string stamp = Regex.Replace(line.Groups["time"].Value, " +", " ");
   if (!DateTime.TryParseExact(stamp, new[] { "ddd MMM d HH:mm:ss yyyy", "ddd MMM dd HH:mm:ss yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out time)) return null;
   string body = line.Groups["body"].Value;
   LootEvent loot = LootParser.Parse(body);
   // The collecting run is handled before the attempt logic, so one line, such as a new creation
   // line, can both close the previous run and start the next attempt.
   if (collecting != null) {
    if (time < Latest) {
     collecting.Issue = "Log timestamps moved backwards while collecting rewards.";
     Revision += 1;
    }
    // && binds tighter than ||, so a zone entry counts as leaving only if it is not a "You have
    // entered an area " message.
    bool leaving = Creation.IsMatch(body) || Entry.IsMatch(body) && !body.StartsWith("You have entered an area ", StringComparison.Ordinal) || body.StartsWith(Player + " has been removed from ", StringComparison.OrdinalIgnoreCase) || body == "LOADING, PLEASE WAIT...";
    if (leaving) {
     if (collecting.Evidence.Count < 20000) collecting.Evidence.Add(text);
     else collecting.Issue = "Too many scoring events; evidence limit reached.";
     collecting.LootClosed = true;
     collecting = null;
     Revision += 1;
    } else if (loot != null) {
     if (collecting.Evidence.Count >= 20000) {
      collecting.Issue = "Too many scoring events; evidence limit reached.";
     } else {
      // The second argument is false for Reward Chest loot and for coin logged in the same second
      // as the finish, and true for other loot.
      bool finishCoin = loot.Kind == "coin" && Rules.Stamp(time) == collecting.Finished;
      collecting.Loot.Add(loot, loot.Source != "Reward Chest" && !finishCoin);
      collecting.Evidence.Add(text);
     }
     Revision += 1;
    }
   }
   // A backwards step only flags the attempt; Latest still takes the new, earlier time.
   if (Active != null && time < Latest) Active.Issue = "Log timestamps moved backwards during the attempt.";
   Latest = time;
   Match pet = PetSpeech.Match(body);
   if (pet.Success) pets.Add(pet.Groups["pet"].Value);
   // Combat is fed only after the clock starts and while inside the dungeon, with elapsed seconds
   // clamped at zero.
   if (Active != null && Active.Started.HasValue && Active.CurrentZone.Equals(Active.ZoneName, StringComparison.OrdinalIgnoreCase))
    Active.Combat.Feed(body, Math.Max(0, (int)(time - Active.Started.Value).TotalSeconds), Player, pets);

   Match levelUp = LevelUp.Match(body);
   // Level-up lines return before any other matching. A level outside 1–50 is ignored entirely.
   if (levelUp.Success) {
    int level = int.Parse(levelUp.Groups["level"].Value);
    if (level >= 1 && level <= 50) {
     knownLevel = level;
     lastLevelLine = text;
     if (Active != null) {
      // After the clock starts, each level-up must be exactly one higher: 30 then 31 passes, 30
      // then 32 is flagged. Before the start, any level is accepted.
      if (Active.Started.HasValue && level != Active.Level + 1)
       Active.Issue = "A level-up conflicts with the previous level or skips a level. Review the fallback and logging coverage.";
      Active.Level = level;
      Active.LevelFromLog = true;
      if (Active.Started.HasValue) Active.Levels.Add(new LevelPoint { At = time, Level = level, FromLog = true });
      Note(text);
     }
    }
    return null;
   }
   if (body.StartsWith("You have lost a level", StringComparison.Ordinal)) {
    knownLevel = null;
    lastLevelLine = null;
    if (Active != null) {
     Active.Issue = "A level loss was recorded without a confirmed new level.";
     Note(text);
    }
    return null;
   }

   Match creation = Creation.Match(body);
   // Any creation line drops the current attempt, even one made by another player.
   if (creation.Success) {
    Active = null;
    if (!creation.Groups["player"].Value.Equals(Player, StringComparison.OrdinalIgnoreCase)) {
     Notice = "Another player created this instance. Waiting for your fresh solo instance.";
     return null;
    }
    Attempt attempt = new Attempt();
    // Dungeon may later become a raid bracket, while ZoneName stays the created zone used for
    // every zone comparison.
    attempt.Dungeon = Zone(creation.Groups["zone"].Value);
    attempt.ZoneName = Zone(creation.Groups["zone"].Value);
    attempt.Instance = creation.Groups["id"].Value;
    attempt.Created = time;
    attempt.SoloDeclared = SoloDeclared;
    attempt.DeclaredLevel = DeclaredLevel;
    attempt.Level = knownLevel ?? DeclaredLevel;
    attempt.LevelFromLog = knownLevel.HasValue;
    Active = attempt;
    if (lastLevelLine != null) Note(lastLevelLine);
    Note(text);
    Notice = "Fresh instance detected. Waiting for entry.";
    return null;
   }
   // Every rule below needs an open attempt.
   if (Active == null) return null;

   Match entry = Entry.Match(body);
   if (entry.Success) {
    string zone = entry.Groups["zone"].Value;
    // Messages like "You have entered an area where…" also match Entry and are not zone changes.
    if (zone.StartsWith("an area ", StringComparison.OrdinalIgnoreCase)) return null;
    Note(text);
    Active.CurrentZone = Zone(zone);
    if (Active.CurrentZone.Equals(Active.ZoneName, StringComparison.OrdinalIgnoreCase)) {
     Match tier = Tier.Match(zone);
     // The tier number becomes the difficulty, so "Foo 3 (Elite)" gives 3, and a zone with no tier
     // suffix gives 0.
     int difficulty = tier.Success ? int.Parse(tier.Groups["tier"].Value, CultureInfo.InvariantCulture) : 0;
     string boss = Raids.IsInstance(zone) ? Raids.Boss(Active.ZoneName) : null;
     if (Active.Started.HasValue && Active.RaidBoss != boss) Active.Issue = "Instance type changed on re-entry.";
     if (!Active.Started.HasValue) {
      // Two benchmarks are kept. The crawl one is for the zone, and the one on the next lines is
      // for Dungeon, which the raid bracket has already replaced when there is a boss. A crawl
      // finish switches back to the crawl benchmark.
      Active.CrawlBenchmark = benchmark(Active.ZoneName, difficulty);
      Active.RaidBoss = boss;
      if (boss != null) Active.Dungeon = Raids.Bracket(boss);
      Active.Started = time;
      Active.Difficulty = difficulty;
      Active.BenchmarkSeconds = benchmark(Active.Dungeon, difficulty);
      Active.Levels.Add(new LevelPoint { At = time, Level = Active.Level, FromLog = Active.LevelFromLog });
     } else if (Active.Difficulty != difficulty) {
      Active.Issue = "Difficulty changed or could not be matched on re-entry.";
     }
     // A tier above 4 is flagged but still timed.
     if (difficulty > 4) Active.Issue = "Difficulty is outside the D0–D4 ruleset.";
     if (zone.IndexOf(" - Solo", StringComparison.OrdinalIgnoreCase) >= 0) Active.SoloLabelSeen = true;
     if (Regex.IsMatch(zone, " - (?:Group|Raid)\\b", RegexOptions.IgnoreCase)) Active.Issue = "A group or raid instance label was recorded.";
     Notice = Active.RaidBoss == null ? "Timing this crawl. Waiting for the Dungeon Crawl completion message." : "Timing this raid. Finish: " + Active.RaidBoss + " defeated.";
    } else if (!Active.Started.HasValue) {
     Active.Issue = "The first entry after creation did not match the created dungeon.";
    }
    return null;
   }
   if (body.StartsWith(Player + " has been removed from ", StringComparison.OrdinalIgnoreCase)) {
    Reset("Instance ended. Waiting for a fresh instance.");
    return null;
   }
   if (body == "You have entered an area where levitation effects do not function.") return null;
   // In-run loot is counted only inside the dungeon after the start, always with false as the
   // second argument.
   if (loot != null && Active.Started.HasValue && Active.CurrentZone.Equals(Active.ZoneName, StringComparison.OrdinalIgnoreCase)) {
    if (Active.Evidence.Count >= 20000) {
     Active.Issue = "Too many scoring events; evidence limit reached.";
    } else {
     Active.Loot.Add(loot, false);
     Note(text);
    }
   }
   // Deaths are counted and noted here; no time is added in this method.
   if (Active.Started.HasValue && Death.IsMatch(body)) {
    Active.Deaths++;
    Note(text);
    Notice = "Player death recorded. +30 seconds. The clock keeps running.";
   } else if (body.StartsWith("Returning to Zone Safe Point.", StringComparison.Ordinal) || body == "LOADING, PLEASE WAIT...") {
    Note(text);
   } else if (body == Finish || Active.RaidBoss != null && Raids.Killed(body) == Active.RaidBoss && Active.CurrentZone.Equals(Active.ZoneName, StringComparison.OrdinalIgnoreCase)) {
    // A crawl finish overrides a raid classification, restoring the zone name and crawl benchmark.
    if (body == Finish) {
     Active.Dungeon = Active.ZoneName;
     Active.RaidBoss = null;
     Active.BenchmarkSeconds = Active.CrawlBenchmark;
    }
    Note(text);
    // A completion before any entry produces no run.
    if (!Active.Started.HasValue) {
     Reset("Completion found without a fresh entry. No ranked result created.");
     return null;
    }
    if (!Active.CurrentZone.Equals(Active.ZoneName, StringComparison.OrdinalIgnoreCase)) Active.Issue = "Completion was recorded outside the starting dungeon.";
    // Start 12:00:00 and finish 12:25:30 give 1530 seconds; ElapsedSeconds is clamped to 0–86400.
    double seconds = (time - Active.Started.Value).TotalSeconds;
    if (seconds <= 0d || seconds > 86400d) Active.Issue = "Run duration is outside the supported 1 second–24 hour range.";
    Run run = new Run {
     RuleVersion = Rules.Version, Player = Player, Server = Server, Dungeon = Active.Dungeon, RaidBoss = Active.RaidBoss, Instance = Active.Instance, Difficulty = Active.Difficulty,
     Started = Rules.Stamp(Active.Started.Value), Finished = Rules.Stamp(time), ElapsedSeconds = (int)Math.Max(0d, Math.Min(86400d, seconds)), Deaths = Active.Deaths,
     SoloDeclared = Active.SoloDeclared, SoloLabelSeen = Active.SoloLabelSeen, Issue = Active.Issue, Origin = "Local log", Evidence = Active.Evidence.ToList(),
     Level = Active.Level, DeclaredLevel = Active.DeclaredLevel, LevelFromLog = Active.LevelFromLog, Combat = Active.Combat
    };
    run.LevelSegments = Rules.Segments(Active, time);
    run.BenchmarkSeconds = Active.BenchmarkSeconds;
    run.Loot = Active.Loot;
    // Overrides the attempt's flag: true only when there is at least one segment and every segment
    // came from the log.
    run.LevelFromLog = run.LevelSegments.Count > 0 && run.LevelSegments.All(s => s.FromLog);
    // Names are lowercased so their case does not change the Id, and the benchmark is included, so
    // one run scored with another benchmark gets a different Id.
    run.Id = Rules.Hash(string.Join("|", new[] { run.RuleVersion, run.BenchmarkSeconds.ToString(CultureInfo.InvariantCulture), Player.ToLowerInvariant(), Server.ToLowerInvariant(), run.Dungeon.ToLowerInvariant(), run.Instance, run.Started, run.Finished }));
    Active = null;
    // The run moves into collecting, so later loot and leaving lines update it.
    collecting = run;
    Revision += 1;
    Notice = "Run complete. Report card ready; reward totals update until you leave the instance.";
    return run;
   }
   return null;
  }

  static readonly Regex Line = new Regex("^\\[(?<time>[A-Za-z]{3} [A-Za-z]{3} +\\d{1,2} \\d{2}:\\d{2}:\\d{2} \\d{4})\\] (?<body>.*)$", RegexOptions.Compiled);
  static readonly Regex Creation = new Regex("^Player (?<player>\\S+) creating instance (?<zone>.+) (?<id>\\d+)\\.$", RegexOptions.Compiled);
  static readonly Regex Entry = new Regex("^You have entered (?<zone>.+)\\.$", RegexOptions.Compiled);
  static readonly Regex Tier = new Regex(" (?<tier>\\d+) \\((?<name>[^)]+)\\)$", RegexOptions.Compiled);
  static readonly Regex Death = new Regex("^You have been slain by .+!$", RegexOptions.Compiled);
  static readonly Regex LevelUp = new Regex("^You have gained a level! Welcome to level (?<level>\\d+)!$", RegexOptions.Compiled);
  static readonly Regex PetSpeech = new Regex("^(?<pet>\\S+) says, '(?:Following you, Master\\.|Now .*holding master\\.|Sorry, Master\\.\\.\\.).*'$", RegexOptions.Compiled);
 }

 /// <summary>
 /// Starts at the current end of the file, so only bytes written after construction are returned.
 /// </summary>
 public sealed class LogTail {
  readonly string path;
  long offset;
  DateTime creation;
  /// <summary>
  /// When set, characters are discarded up to the next newline: the first line after starting
  /// mid-line, or the rest of an over-long line.
  /// </summary>
  bool skipPartial;
  public long BytesRead { get { return offset; } }
  /// <summary>
  /// Up to 64 bytes just before offset, compared on each poll to detect rewritten content.
  /// </summary>
  byte[] anchor = new byte[0];
  readonly StringBuilder pending = new StringBuilder();
  readonly Decoder decoder;

  public LogTail(string file) {
   path = file;
   using (FileStream stream = Open()) {
    offset = stream.Length;
    creation = File.GetCreationTimeUtc(path);
    // The text is decoded as ReadLog decodes it: code page 1252 unless the log starts with a byte
    // order mark.
    using (StreamReader reader = new StreamReader(stream, Encoding.GetEncoding(1252), true, 1024, true)) {
     // Peek makes the reader detect a byte order mark so CurrentEncoding reflects it; the last
     // constructor argument leaves the stream open.
     reader.Peek();
     decoder = reader.CurrentEncoding.GetDecoder();
    }
    // If the file does not end with a newline (byte 10), the partial last line is skipped.
    if (offset > 0L) {
     stream.Position = offset - 1L;
     skipPartial = stream.ReadByte() != 10;
    }
    SaveAnchor(stream);
   }
  }

  FileStream Open() {
   return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
  }

  void SaveAnchor(FileStream stream) {
   int length = (int)Math.Min(64L, offset);
   anchor = new byte[length];
   stream.Position = offset - length;
   stream.Read(anchor, 0, length);
  }

  /// <summary>
  /// Reads at most 262144 bytes per call; anything beyond waits for the next poll. It throws
  /// IOException if the file was recreated, shortened or changed before offset.
  /// </summary>
  public List<string> Poll() {
   List<string> lines = new List<string>();
   using (FileStream stream = Open()) {
    if (File.GetCreationTimeUtc(path) != creation || stream.Length < offset)
     throw new IOException("The log was replaced or shortened. Reconnect and start a fresh instance.");
    byte[] check = new byte[anchor.Length];
    stream.Position = offset - anchor.Length;
    stream.Read(check, 0, check.Length);
    if (!anchor.SequenceEqual(check))
     throw new IOException("Previously read log content changed. Reconnect and start a fresh instance.");
    stream.Position = offset;
    byte[] buffer = new byte[262144];
    int count = stream.Read(buffer, 0, buffer.Length);
    offset += count;
    // The decoder keeps a character cut off at the end of the buffer for the next poll.
    char[] text = new char[decoder.GetCharCount(buffer, 0, count)];
    int length = decoder.GetChars(buffer, 0, count, text, 0);
    for (int i = 0; i < length; i++) {
     char c = text[i];
     if (c == '\n') {
      // Lines split on '\n' with a trailing '\r' trimmed; text without a newline stays in pending.
      if (!skipPartial) lines.Add(pending.ToString().TrimEnd('\r'));
      pending.Clear();
      skipPartial = false;
     } else if (!skipPartial) {
      // A line reaching 16384 characters is dropped whole and the rest skipped until its newline.
      if (pending.Length >= 16384) {
       pending.Clear();
       skipPartial = true;
      } else {
       pending.Append(c);
      }
     }
    }
    // The anchor is refreshed at the new offset for the next check.
    SaveAnchor(stream);
   }
   return lines;
  }
 }

 public sealed class StoreData {
  public int Schema { get; set; }
  public string LogPath { get; set; }
  public bool SoloDeclared { get; set; }
  public int Level { get; set; }
  public List<Run> Runs { get; set; }
  public Dictionary<string, int> Benchmarks { get; set; }

  public StoreData() {
   Schema = 2;
   Runs = new List<Run>();
   LogPath = "";
   Level = 50;
   Benchmarks = new Dictionary<string, int>();
  }

  /// <summary>
  /// Same shape as the engine's benchmark provider: a stored value under Rules.BenchmarkKey,
  /// otherwise the rule default.
  /// </summary>
  public int Benchmark(string dungeon, int tier) {
   int seconds;
   if (Benchmarks == null || !Benchmarks.TryGetValue(Rules.BenchmarkKey(dungeon, tier), out seconds)) return Rules.DefaultBenchmark(dungeon, tier);
   return seconds;
  }
 }

 /// <summary>
 /// Export file layout, checked on import for schema 1 and the current rule version.
 /// </summary>
 public sealed class Packet {
  public int Schema { get; set; }
  public string Rules { get; set; }
  public List<Run> Runs { get; set; }
 }

 public sealed class RunStore {
  readonly string filename;
  readonly string reports;
  string cachedId;
  CombatStats cachedCombat;
  public StoreData Data { get; private set; }

  public RunStore(string directory) {
   Directory.CreateDirectory(directory);
   filename = Path.Combine(directory, "results.json");
   reports = Path.Combine(directory, "combat");
   Directory.CreateDirectory(reports);
   Data = File.Exists(filename) ? Json().Deserialize<StoreData>(File.ReadAllText(filename)) : new StoreData();
   // Throws for a null document, an unknown schema or missing runs.
   if (Data == null || (Data.Schema != 1 && Data.Schema != 2 || Data.Runs == null))
    throw new InvalidDataException("This results file uses an unsupported format. Your original file has been preserved.");
   // A schema 1 file is copied to .pre-v2 once; the upgrade is only in memory until Save.
   if (Data.Schema == 1) {
    if (!File.Exists(filename + ".pre-v2")) File.Copy(filename, filename + ".pre-v2");
    Data.Schema = 2;
   }
   if (Data.Benchmarks == null) Data.Benchmarks = new Dictionary<string, int>();
  }

  public static JavaScriptSerializer Json() {
   // The 33554432-byte (32 MB) JSON limit matches the import size cap.
   return new JavaScriptSerializer { MaxJsonLength = 33554432, RecursionLimit = 64 };
  }

  /// <summary>
  /// Written to a temporary file first; an existing results file is swapped in with File.Replace,
  /// which keeps the old one as .bak.
  /// </summary>
  public void Save() {
   string temporary = filename + ".tmp";
   File.WriteAllText(temporary, Json().Serialize(Data), new UTF8Encoding(false));
   if (File.Exists(filename)) {
    File.Replace(temporary, filename, filename + ".bak");
    return;
   }
   File.Move(temporary, filename);
  }

  /// <summary>
  /// Returns true for a new Id and false when it replaces or rejects. An imported duplicate
  /// replaces only an imported run with the same declared fields whose evidence it strictly
  /// extends: old 40 lines, new 55 with the first 40 equal. A local run replaces any run with its
  /// Id.
  /// </summary>
  public bool Add(Run run) {
   Run existing = Data.Runs.FirstOrDefault(r => r.Id == run.Id);
   if (existing != null && run.Origin == "Imported result") {
    if (existing.Origin != "Imported result" || run.DeclaredLevel != existing.DeclaredLevel || run.SoloDeclared != existing.SoloDeclared || existing.Evidence == null || run.Evidence == null || run.Evidence.Count <= existing.Evidence.Count || !run.Evidence.Take(existing.Evidence.Count).SequenceEqual(existing.Evidence))
     return false;
   }
   // The Id must be 64 lowercase hex characters, which also keeps the combat file name inside the
   // reports folder.
   if (!Regex.IsMatch(run.Id ?? "", "^[0-9a-f]{64}$")) throw new InvalidDataException("Invalid result identifier.");
   // Combat data of local runs moves to a gzipped file named by the Id and is removed from the
   // run.
   if (run.Combat != null && run.Origin != "Imported result") {
    string report = Path.Combine(reports, run.Id + ".json.gz");
    string temporary = report + ".tmp";
    using (FileStream file = File.Create(temporary))
    using (GZipStream zip = new GZipStream(file, CompressionMode.Compress))
    using (StreamWriter writer = new StreamWriter(zip, new UTF8Encoding(false))) {
     writer.Write(Json().Serialize(run.Combat));
    }
    if (File.Exists(report)) File.Replace(temporary, report, null);
    else File.Move(temporary, report);
    run.Combat = null;
   }
   // The one-entry cache is cleared because a report file may have just been rewritten.
   cachedId = null;
   cachedCombat = null;
   if (existing != null) Data.Runs.Remove(existing);
   Data.Runs.Add(run);
   return existing == null;
  }

  /// <summary>
  /// Looks first at in-memory combat, then the cached Id, then the file. A missing file gives null,
  /// and that null is cached too.
  /// </summary>
  public CombatStats LoadCombat(Run run) {
   if (run.Combat != null) return run.Combat;
   if (run.Id == cachedId) return cachedCombat;
   if (!Regex.IsMatch(run.Id ?? "", "^[0-9a-f]{64}$")) throw new InvalidDataException("Invalid result identifier.");
   string report = Path.Combine(reports, run.Id + ".json.gz");
   cachedCombat = null;
   cachedId = run.Id;
   if (File.Exists(report)) {
    using (FileStream file = File.OpenRead(report))
    using (GZipStream zip = new GZipStream(file, CompressionMode.Decompress))
    using (StreamReader reader = new StreamReader(zip)) {
     cachedCombat = Json().Deserialize<CombatStats>(reader.ReadToEnd());
    }
   }
   return cachedCombat;
  }

  /// <summary>
  /// Replays a whole file from the start with code page 1252 unless a byte order mark says
  /// otherwise; the file name must pass Identity.
  /// </summary>
  public static List<Run> ReadLog(string path, bool solo, int level = 50, Func<string, int, int> benchmarkProvider = null) {
   string player, server;
   RaceEngine.Identity(path, out player, out server);
   RaceEngine engine = new RaceEngine(player, server, solo, level, benchmarkProvider);
   List<Run> runs = new List<Run>();
   using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
   using (StreamReader reader = new StreamReader(file, Encoding.GetEncoding(1252), true)) {
    string line;
    while ((line = reader.ReadLine()) != null) {
     Run run = engine.Feed(line);
     if (run != null) runs.Add(run);
    }
   }
   return runs;
  }

  public static void Export(string path, IEnumerable<Run> runs) {
   // The JSON round trip makes copies, so clearing Combat below leaves the stored runs untouched.
   // Only runs of the current rule version are exported.
   List<Run> copies = Json().Deserialize<List<Run>>(Json().Serialize(runs.Where(r => r.RuleVersion == Rules.Version).ToList()));
   if (copies.Count == 0) throw new InvalidDataException("These are legacy time-only results. Reimport the original log to calculate motes, coin and Legend Ratings.");
   foreach (Run run in copies) run.Combat = null;
   File.WriteAllText(path, Json().Serialize(new Packet { Schema = 1, Rules = Rules.Version, Runs = copies }), new UTF8Encoding(false));
  }

  /// <summary>
  /// All or nothing: any invalid result throws, so no partial list is returned.
  /// </summary>
  public static List<Run> ReadPacket(string path) {
   if (new FileInfo(path).Length > 33554432L) throw new InvalidDataException("Result files must be under 32 MB.");
   Packet packet = Json().Deserialize<Packet>(File.ReadAllText(path));
   if (packet == null || packet.Schema != 1 || packet.Rules != Rules.Version || packet.Runs == null || packet.Runs.Count > 5000)
    throw new InvalidDataException("This file does not use Legend Rating v2. For older results, reimport the original game log in v0.2.0 or later.");
   List<Run> verified = new List<Run>();
   foreach (Run source in packet.Runs) {
    if (source == null || string.IsNullOrWhiteSpace(source.Player) || string.IsNullOrWhiteSpace(source.Server) || source.Evidence == null || source.Evidence.Count > 20000)
     throw new InvalidDataException("A result is missing its log evidence.");
    if (source.DeclaredLevel < 1 || source.DeclaredLevel > 50) throw new InvalidDataException("Declared levels must be from 1 to 50.");
    if (source.BenchmarkSeconds != 0 && !Rules.ValidBenchmark(source.BenchmarkSeconds)) throw new InvalidDataException("Benchmark must be unset or between 1 minute and 24 hours.");
    // The provider returns the packet's benchmark for every dungeon, so the replayed Id, which
    // includes the benchmark, can match.
    RaceEngine engine = new RaceEngine(source.Player, source.Server, source.SoloDeclared, source.DeclaredLevel, (dungeon, tier) => source.BenchmarkSeconds);
    Run replayed = null;
    int count = 0;
    // Lines after the finish reach the engine's collecting run, so replay also rebuilds reward
    // loot and LootClosed.
    foreach (string line in source.Evidence) {
     if (line == null || line.Length > 16384) throw new InvalidDataException("An evidence line is invalid.");
     Run run = engine.Feed(line);
     if (run != null) {
      replayed = run;
      count++;
     }
    }
    // Exactly one run must come out of the evidence, and its Id, timing, level, dungeon and loot
    // must equal the packet's values.
    if (count != 1 || replayed.Id != source.Id || replayed.Started != source.Started || replayed.Finished != source.Finished || replayed.ElapsedSeconds != source.ElapsedSeconds || replayed.Deaths != source.Deaths || replayed.Level != source.Level || replayed.LevelBonusSeconds != source.LevelBonusSeconds || replayed.Difficulty != source.Difficulty || replayed.Dungeon != source.Dungeon || source.RuleVersion != Rules.Version || !replayed.Loot.SameAs(source.Loot) || replayed.LootClosed != source.LootClosed)
     throw new InvalidDataException("A result does not match its timing and loot evidence. No results were imported.");
    // A non-empty issue in the packet replaces the replayed one.
    if (!string.IsNullOrEmpty(source.Issue)) replayed.Issue = source.Issue;
    replayed.Origin = "Imported result";
    replayed.Combat = null;
    verified.Add(replayed);
   }
   return verified;
  }
 }
}
