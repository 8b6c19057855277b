/*
 * Serves trivia and mystery-case questions from a password-protected SQLite question file, and
 * writes round rows into a separate runtime database. For a standard game, ValidateForNewGame
 * checks stock and CreateRuntimeRounds builds the runtime rows. SelectQuestion then draws a row
 * for each slot, and MarkShown sets used and date_used on it; PrepareRecovery and ResetQuestions
 * clear those flags again. For a mystery case, MysterySteps builds an ordered step list from the
 * same rows, MysteryRoundSizes and CreateMysteryRuntimeRounds turn it into runtime rows, and
 * SelectMysteryStep loads each step by its position. Methods that touch a database open their own
 * connection and dispose it before returning.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace JalroRix.Engine;

internal sealed class QuestionRepository
{
    /// <summary>
    /// Password placed in every connection string that opens a question file: the active one, and
    /// any file passed to ValidateQuestionFile or IsMysteryCaseFile.
    /// </summary>
    internal const string QuestionPassword = "<question-database-password>";
    /// <summary>
    /// Size of a mystery trivia round. MysterySteps requires the trivia count to be a positive
    /// multiple of it, with an evidence question at every fifth position.
    /// </summary>
    internal const int MysteryQuestionsPerRound = 5;
    /// <summary>
    /// Shared FROM, WHERE and ORDER clause for mystery steps. MysterySteps and SelectMysteryStep
    /// both append it, so the n-th step built by one is the row at OFFSET n in the other.
    /// Tiebreakers are left out, and rank then id are compared as integers, so '10' sorts after
    /// '9'.
    /// </summary>
    private const string MysteryOrder = "FROM data WHERE LOWER(COALESCE(question_type,''))<>'tiebreaker' ORDER BY CAST(rank AS INTEGER), CAST(id AS INTEGER)";
    /// <summary>
    /// Cache for IsMysteryCase, keyed on the file's full path, last write time in UTC and length; a
    /// change in any of them forces a new probe. It is static, so all instances share it.
    /// </summary>
    private static (string Path, DateTime Write, long Length, bool IsCase) _caseCheck;
    /// <summary>
    /// Supplies the random sort keys and slots for answer order in SelectQuestion and
    /// SelectMysteryStep.
    /// </summary>
    private readonly Random _random = new();

    /// <summary>
    /// Counts unused stock for a game of the given length. Plain questions (type empty or NULL) and
    /// bonus questions count only if their rank is between 1 and rounds; unused tiebreakers count
    /// at any rank. Plain rows must match question_type exactly, so a value of only spaces is not
    /// counted. The totals cover all rounds together, and ValidateForNewGame does the per-round
    /// check.
    /// </summary>
    internal GameInventory InspectInventory(int rounds)
    {
        using var questions = OpenQuestions();
        var round = Scalar(questions, "SELECT COUNT(*) FROM data WHERE used=0 AND (question_type='' OR question_type IS NULL) AND CAST(rank AS INTEGER) BETWEEN 1 AND @rounds", ("@rounds", rounds));
        var bonus = Scalar(questions, "SELECT COUNT(*) FROM data WHERE used=0 AND LOWER(COALESCE(question_type,''))='bonus' AND CAST(rank AS INTEGER) BETWEEN 1 AND @rounds", ("@rounds", rounds));
        var tiebreakers = Scalar(questions, "SELECT COUNT(*) FROM data WHERE used=0 AND LOWER(COALESCE(question_type,''))='tiebreaker'");
        return new GameInventory(round, bonus, tiebreakers);
    }

    /// <summary>
    /// Counts every row, used or not. The first value excludes the screen and tiebreaker types and
    /// the second counts tiebreakers, with type matched ignoring case through LOWER(COALESCE(...)).
    /// </summary>
    internal (int Questions, int Tiebreakers) MysteryQuestionCounts()
    {
        using var questions = OpenQuestions();
        return (
            Scalar(questions, "SELECT COUNT(*) FROM data WHERE LOWER(COALESCE(question_type,'')) NOT IN ('screen','tiebreaker')"),
            Scalar(questions, "SELECT COUNT(*) FROM data WHERE LOWER(COALESCE(question_type,''))='tiebreaker'"));
    }

    /// <summary>
    /// Gives the same tiebreaker count as InspectInventory with a single query.
    /// </summary>
    internal int UnusedTiebreakers()
    {
        using var questions = OpenQuestions();
        return Scalar(questions, "SELECT COUNT(*) FROM data WHERE used=0 AND LOWER(COALESCE(question_type,''))='tiebreaker'");
    }

    /// <summary>
    /// Allows 4 to 6 rounds, then checks each round in order and throws at the first one short of
    /// stock. Each round needs at least four unused plain questions and one unused bonus question
    /// at that rank. For example, if round 2 has only three unused plain questions, the message
    /// names round 2 and later rounds are not checked.
    /// </summary>
    internal void ValidateForNewGame(int rounds)
    {
        if (rounds is < 4 or > 6)
            throw new InvalidOperationException("A game must contain 4, 5, or 6 rounds.");

        using var questions = OpenQuestions();
        for (var round = 1; round <= rounds; round++)
        {
            var round_count = Scalar(questions, "SELECT COUNT(*) FROM data WHERE used=0 AND (question_type='' OR question_type IS NULL) AND CAST(rank AS INTEGER)=@round", ("@round", round));
            var bonus_count = Scalar(questions, "SELECT COUNT(*) FROM data WHERE used=0 AND LOWER(COALESCE(question_type,''))='bonus' AND CAST(rank AS INTEGER)=@round", ("@round", round));
            if (round_count < 4)
                throw new InvalidOperationException($"Round {round} needs four unused multiple-choice questions. Reset questions or download a new game.");
            if (bonus_count < 1)
                throw new InvalidOperationException($"Round {round} needs an unused Ante Up question. Reset questions or download a new game.");
        }
    }

    /// <summary>
    /// Replaces the runtime round table with five rows per round, named 'Round n-1' to 'Round n-4'
    /// and 'Round n-Bonus'. Each row gets a fresh GUID in N format (32 hex digits, no dashes) and
    /// MaxScore 0. Results are cleared before Rounds, all inside one transaction, so an exception
    /// before Commit leaves the runtime database as it was once the transaction is disposed.
    /// </summary>
    internal void CreateRuntimeRounds(int rounds)
    {
        using var runtime = OpenRuntime();
        using var transaction = runtime.BeginTransaction();
        Execute(runtime, transaction, "DELETE FROM Results");
        Execute(runtime, transaction, "DELETE FROM Rounds");
        for (var round = 1; round <= rounds; round++)
        {
            for (var questionNumber = 1; questionNumber <= 5; questionNumber++)
            {
                // Question number 5 becomes the word Bonus, the same slot SelectQuestion treats as
                // the bonus draw.
                var name = $"Round {round}-{(questionNumber == 5 ? "Bonus" : questionNumber)}";
                using var command = new SqliteCommand("INSERT INTO Rounds (RoundID,RoundName,RoundNumber,MaxScore) VALUES (@id,@name,@round,0)", runtime, transaction);
                command.Parameters.AddWithValue("@id", Guid.NewGuid().ToString("N"));
                command.Parameters.AddWithValue("@name", name);
                command.Parameters.AddWithValue("@round", round);
                command.ExecuteNonQuery();
            }
        }
        transaction.Commit();
    }

    /// <summary>
    /// Reopens questions so a game can resume at startingRound and startingQuestion, in one
    /// transaction on the question file. Rounds after the starting one get every non-tiebreaker row
    /// marked unused. The starting round gets back only as many plain questions as its remaining
    /// slots need. Bonus rows from the starting round onward are always reopened, and tiebreakers
    /// are never touched.
    /// </summary>
    internal void PrepareRecovery(int totalRounds, int startingRound, int startingQuestion)
    {
        // The bounds match ValidateForNewGame: 4 to 6 rounds, a starting round within the game,
        // and a question number from 1 to 5.
        if (totalRounds is < 4 or > 6 || startingRound < 1 || startingRound > totalRounds || startingQuestion is < 1 or > 5)
            throw new InvalidOperationException("The recovery round and question are outside the selected game.");

        using var questions = OpenQuestions();
        using var transaction = questions.BeginTransaction();
        using var unfinish_later_rounds = new SqliteCommand("UPDATE data SET used=0,date_used='' WHERE CAST(rank AS INTEGER)>@round AND LOWER(COALESCE(question_type,''))<>'tiebreaker'", questions, transaction);
        unfinish_later_rounds.Parameters.AddWithValue("@round", startingRound);
        unfinish_later_rounds.ExecuteNonQuery();

        // Question 5 is the bonus slot, which the bonus update below covers, so only starting
        // questions 1 to 4 need plain questions back.
        if (startingQuestion <= 4)
        {
            // These are the plain slots still to play in this round. Starting at question 3 leaves
            // questions 3 and 4, so needed is 2; if only 1 unused plain question remains, one more
            // is reopened, and if 2 or more remain nothing changes.
            var needed = 5 - startingQuestion;
            // Passes the transaction, because Microsoft.Data.Sqlite rejects a command on a
            // connection whose pending transaction it is not part of.
            var available = Scalar(questions, transaction, "SELECT COUNT(*) FROM data WHERE used=0 AND CAST(rank AS INTEGER)=@round AND (question_type='' OR question_type IS NULL)", ("@round", startingRound));
            if (available < needed)
            {
                // Reopens only the shortfall, taking the most recently shown questions of the
                // starting round first. date_used is stored as yyyy-MM-dd HH:mm:ss.fffffff, so text
                // order is the order shown.
                using var unfinish_round = new SqliteCommand("UPDATE data SET used=0,date_used='' WHERE id IN (SELECT id FROM data WHERE CAST(rank AS INTEGER)=@round AND (question_type='' OR question_type IS NULL) ORDER BY date_used DESC LIMIT @count)", questions, transaction);
                unfinish_round.Parameters.AddWithValue("@round", startingRound);
                unfinish_round.Parameters.AddWithValue("@count", needed - available);
                unfinish_round.ExecuteNonQuery();
            }
        }

        // Bonus rows are reopened from the starting round onward, so a resume at question 5 of
        // round 3 can still draw round 3's bonus.
        using var unfinish_bonus = new SqliteCommand("UPDATE data SET used=0,date_used='' WHERE CAST(rank AS INTEGER)>=@round AND LOWER(COALESCE(question_type,''))='bonus'", questions, transaction);
        unfinish_bonus.Parameters.AddWithValue("@round", startingRound);
        unfinish_bonus.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>
    /// Draws one random unused row for a slot. With tiebreaker set it takes any tiebreaker;
    /// otherwise number 5 takes the round's bonus row and every other number takes a plain row of
    /// the round. The row is not marked used here, so two calls without MarkShown in between can
    /// return the same row.
    /// </summary>
    internal GameQuestion SelectQuestion(int round, int number, bool tiebreaker)
    {
        using var questions = OpenQuestions();
        var filter = tiebreaker
            ? "SELECT * FROM data WHERE used=0 AND LOWER(COALESCE(question_type,''))='tiebreaker' ORDER BY RANDOM() LIMIT 1"
            : number == 5
                ? "SELECT * FROM data WHERE used=0 AND LOWER(COALESCE(question_type,''))='bonus' AND CAST(rank AS INTEGER)=@round ORDER BY RANDOM() LIMIT 1"
                : "SELECT * FROM data WHERE used=0 AND (question_type='' OR question_type IS NULL) AND CAST(rank AS INTEGER)=@round ORDER BY RANDOM() LIMIT 1";
        using var command = new SqliteCommand(filter, questions);
        command.Parameters.AddWithValue("@round", round);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            var label = tiebreaker ? "tiebreaker" : number == 5 ? $"Round {round} Ante Up" : $"Round {round} Question {number}";
            throw new InvalidOperationException("No unused " + label + " question is available.");
        }

        // Bonus slots and tiebreakers are answered without choices. They get an empty answer list
        // and a label in place of a letter, while the correct text still comes from column a4.
        var open = !tiebreaker && number == 5;
        var correct_text = Text(reader, "a4");
        string[] answers;
        string letter;
        if (open || tiebreaker)
        {
            answers = [];
            letter = open ? "Bonus" : "Tiebreaker";
        }
        else
        {
            // Column a4 holds the correct answer and a1 to a3 the wrong ones. Each tuple gets a
            // random sort key, and the flag tracks where the correct one lands: if it ends up
            // third, correct_index is 2 and the letter is 'C'.
            var shuffled = new[]
            {
                (Text(reader, "a1"), false),
                (Text(reader, "a2"), false),
                (Text(reader, "a3"), false),
                (correct_text, true),
            }.OrderBy(_ => _random.Next()).ToArray();
            answers = shuffled.Select(item => item.Item1).ToArray();
            var correct_index = Array.FindIndex(shuffled, item => item.Item2);
            letter = ((char)('A' + correct_index)).ToString();
        }
        // A single image name serves as both the question image and the answer image; a DUAL_ name
        // gives two separate files.
        var (image_path, answer_image_path) = ResolveRuntimeImagePaths(Text(reader, "image_name"));

        // The value after number is round times five, such as 15 in round 3, and 0 for
        // tiebreakers. The last argument is an empty kind, where SelectMysteryStep passes the
        // step's kind.
        return new GameQuestion(
            Text(reader, "id"),
            Text(reader, "question"),
            Text(reader, "category"),
            answers,
            correct_text,
            letter,
            Text(reader, "notes"),
            Text(reader, "fun_fact"),
            image_path,
            answer_image_path,
            ResolveMedia(AppPaths.Video, Text(reader, "video_name")),
            ResolveMedia(AppPaths.Audio, Text(reader, "mp3_name")),
            open,
            tiebreaker,
            round,
            number,
            tiebreaker ? 0 : round * 5,
            "");
    }

    /// <summary>
    /// Marks the row used so that SelectQuestion and the stock counts skip it. It also stamps
    /// date_used, which PrepareRecovery reads to choose which rows of a round to reopen.
    /// </summary>
    internal void MarkShown(GameQuestion question)
    {
        using var questions = OpenQuestions();
        using var command = new SqliteCommand("UPDATE data SET used=1,date_used=@date WHERE id=@id", questions);
        // Local date and time, so questions shown the same day keep their order. PrepareRecovery
        // orders reopening by this value.
        command.Parameters.AddWithValue("@date", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffffff", System.Globalization.CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("@id", question.Id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Clears used and date_used on every row, tiebreakers included, and returns the number of rows
    /// the update affected.
    /// </summary>
    internal int ResetQuestions()
    {
        using var questions = OpenQuestions();
        using var command = new SqliteCommand("UPDATE data SET used=0,date_used=''", questions);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Walks every question row and the mystery printables and returns the file names that have no
    /// file in their media folder. DUAL_ image names are checked as both their _A and _B files.
    /// Blank names are skipped, and names are reported without their directory part and
    /// de-duplicated ignoring case, so a name missing from two folders appears once.
    /// </summary>
    internal string[] ValidateMedia()
    {
        var missing = new List<string>();
        using var questions = OpenQuestions();
        using var command = new SqliteCommand("SELECT image_name,mp3_name,video_name FROM data", questions);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            foreach (var image_name in ExpandImageNames(Text(reader, "image_name")))
                Check(AppPaths.Images, image_name, missing);
            Check(AppPaths.Audio, Text(reader, "mp3_name"), missing);
            Check(AppPaths.Video, Text(reader, "video_name"), missing);
        }
        foreach (var printable_name in MysteryPrintables().Values)
            Check(AppPaths.Printables, printable_name, missing);
        return missing.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Reads the team_sheet and answer_slips entries of a mystery case, mapping each entry name to
    /// a bare file name and dropping blank values. A file without the mystery_case table gives an
    /// empty map, and so does any failure while reading.
    /// </summary>
    internal IReadOnlyDictionary<string, string> MysteryPrintables()
    {
        var printables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!IsMysteryCase()) return printables;
        try
        {
            using var questions = OpenQuestions();
            using var command = new SqliteCommand("SELECT name,value FROM mystery_case WHERE name IN ('team_sheet','answer_slips')", questions);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Path.GetFileName drops any directory in the stored value, so only the file name
                // is later joined to the printables folder.
                var file_name = Path.GetFileName((Convert.ToString(reader["value"]) ?? string.Empty).Trim());
                if (file_name.Length > 0) printables[Convert.ToString(reader["name"]) ?? string.Empty] = file_name;
            }
        }
        catch
        {
            // Missing printables never block a game.
        }
        return printables;
    }

    /// <summary>
    /// Builds a listing of every row, used or not, ordered by rank, then plain, bonus and other
    /// types, then id. For a mystery case, screen rows are skipped and the choices are rearranged
    /// into three wrong answers and one correct one. Otherwise a1 to a4 pass through as stored,
    /// with flags for the bonus type and for non-blank image, audio and video names, plus resolved
    /// image paths.
    /// </summary>
    internal IReadOnlyList<QuestionPreviewRow> PreviewQuestions()
    {
        var rows = new List<QuestionPreviewRow>();
        var mystery_case = IsMysteryCase();
        using var questions = OpenQuestions();
        using var command = new SqliteCommand("SELECT * FROM data ORDER BY CAST(rank AS INTEGER), CASE LOWER(COALESCE(question_type,'')) WHEN '' THEN 0 WHEN 'bonus' THEN 1 ELSE 2 END, CAST(id AS INTEGER)", questions);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var kind = Text(reader, "question_type").ToLowerInvariant();
            var image_name = Text(reader, "image_name").Trim();
            if (mystery_case)
            {
                if (kind == "screen") continue;
                var choices = new[] { Text(reader, "a1"), Text(reader, "a2"), Text(reader, "a3"), Text(reader, "a4") };
                var correct = choices[3];
                var wrong = choices.Take(3).ToArray();
                // Evidence and tiebreaker rows have no wrong choices to show, so the three wrong
                // slots are blanked and a4 stays the answer.
                if (kind == "evidence" || kind == "tiebreaker") wrong = ["", "", ""];
                else if (kind == "accusation")
                {
                    var letter = Text(reader, "answer_letter").ToUpperInvariant();
                    // Accusations store the correct choice by letter, so 'B' gives slot 1. An
                    // empty or out-of-range letter falls back to slot 3, which is a4, and the
                    // other three choices keep their stored order as the wrong answers.
                    var correct_slot = letter.Length == 1 && letter[0] is >= 'A' and <= 'D' ? letter[0] - 'A' : 3;
                    correct = choices[correct_slot];
                    wrong = choices.Where((_, slot) => slot != correct_slot).ToArray();
                }
                // The mystery row reuses the bonus flag for evidence, reports no image and no
                // video, and leaves both preview image paths empty.
                rows.Add(new(Text(reader, "question"), Text(reader, "category"), wrong[0], wrong[1], wrong[2], correct,
                    kind == "evidence", false, Text(reader, "mp3_name").Trim().Length > 0, false,
                    Text(reader, "notes"), string.Empty, string.Empty));
                continue;
            }
            var (preview_image, preview_second_image) = PreviewImagePaths(image_name);
            rows.Add(new(Text(reader, "question"), Text(reader, "category"), Text(reader, "a1"),
                Text(reader, "a2"), Text(reader, "a3"), Text(reader, "a4"), kind == "bonus",
                image_name.Length > 0, Text(reader, "mp3_name").Trim().Length > 0,
                Text(reader, "video_name").Trim().Length > 0, Text(reader, "notes"),
                preview_image, preview_second_image));
        }
        return rows;
    }

    /// <summary>
    /// For preview a single image fills only the first path, whereas ResolveRuntimeImagePaths
    /// repeats it in the second.
    /// </summary>
    private static (string First, string Second) PreviewImagePaths(string imageName)
    {
        var names = ExpandImageNames(imageName);
        return names.Length switch
        {
            0 => (string.Empty, string.Empty),
            1 => (ResolveMedia(AppPaths.Images, names[0]), string.Empty),
            _ => (ResolveMedia(AppPaths.Images, names[0]), ResolveMedia(AppPaths.Images, names[1])),
        };
    }

    /// <summary>
    /// Maps an image_name value to question and answer image paths. No name gives two empty
    /// strings, one name gives the same path twice, and a DUAL_ name gives its _A and _B files in
    /// that order.
    /// </summary>
    internal static (string First, string Second) ResolveRuntimeImagePaths(string imageName)
    {
        var names = ExpandImageNames(imageName);
        return names.Length switch
        {
            0 => (string.Empty, string.Empty),
            1 => (ResolveMedia(AppPaths.Images, names[0]), ResolveMedia(AppPaths.Images, names[0])),
            _ => (ResolveMedia(AppPaths.Images, names[0]), ResolveMedia(AppPaths.Images, names[1])),
        };
    }

    /// <summary>
    /// Lists every media file the question file names. Each entry pairs the remote folder (/images,
    /// /audio, /video or /printables) with the file name and local path, and the list is sorted by
    /// remote folder and then by file name ignoring case.
    /// </summary>
    internal IReadOnlyList<MediaReference> GetMediaReferences()
    {
        var references = new Dictionary<string, MediaReference>(StringComparer.OrdinalIgnoreCase);
        using var questions = OpenQuestions();
        using var command = new SqliteCommand("SELECT image_name,mp3_name,video_name FROM data", questions);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            foreach (var image_name in ExpandImageNames(Text(reader, "image_name")))
                AddReference(references, "/images", AppPaths.Images, image_name);
            AddReference(references, "/audio", AppPaths.Audio, Text(reader, "mp3_name"));
            AddReference(references, "/video", AppPaths.Video, Text(reader, "video_name"));
        }
        foreach (var printable_name in MysteryPrintables().Values)
            AddReference(references, "/printables", AppPaths.Printables, printable_name);
        // Missing mp3_name and video_name are legitimate for image-only questions.
        // Keep their distinct remote folders when two subsystems use the same file name.
        return references.Values
            .OrderBy(item => item.RemoteFolder)
            .ThenBy(item => item.FileName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Checks a downloaded question file before use. It must exist, be at least 1024 bytes, open
    /// with the question password, and hold at least one row in data. Errors from opening or
    /// querying are not caught here and reach the caller.
    /// </summary>
    internal static void ValidateQuestionFile(string path)
    {
        var info = new FileInfo(path);
        // File.Exists is tested first and || stops there, so Length is never read for a missing
        // file.
        if (!File.Exists(path) || info.Length < 1024)
            throw new InvalidDataException("The downloaded game file is empty or incomplete.");

        using var probe = new DatabaseConnection($"Data Source={path};Version=3;Password={QuestionPassword};");
        probe.Open();
        using var count = new SqliteCommand("SELECT COUNT(*) FROM data", probe);
        if (Convert.ToInt32(count.ExecuteScalar()) < 1)
            throw new InvalidDataException("The downloaded game file contains no questions.");
    }

    /// <summary>
    /// Probes any question file, not only the active one, for a table named mystery_case, ignoring
    /// the case of the name. Unlike IsMysteryCase, it neither caches the answer nor catches errors.
    /// </summary>
    internal static bool IsMysteryCaseFile(string path)
    {
        using var probe = new DatabaseConnection($"Data Source={path};Version=3;Password={QuestionPassword};");
        probe.Open();
        return Scalar(probe, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND LOWER(name)='mystery_case'") > 0;
    }

    /// <summary>
    /// Tells whether the active question file is a mystery case, reusing the cached answer while
    /// path, UTC write time and length all match. A missing file returns false. A failed probe also
    /// returns false but is not cached, so the next call probes again.
    /// </summary>
    internal bool IsMysteryCase()
    {
        var info = new FileInfo(AppPaths.QuestionDatabase);
        if (!info.Exists) return false;
        if (_caseCheck.Path == info.FullName && _caseCheck.Write == info.LastWriteTimeUtc && _caseCheck.Length == info.Length)
            return _caseCheck.IsCase;
        bool result;
        try
        {
            using var probe = OpenQuestions();
            result = Scalar(probe, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND LOWER(name)='mystery_case'") > 0;
        }
        catch { return false; }
        _caseCheck = (info.FullName, info.LastWriteTimeUtc, info.Length, result);
        return result;
    }

    /// <summary>
    /// Reads all non-tiebreaker rows in MysteryOrder and turns them into steps, checking the shape
    /// of the case on the way. Types other than evidence, accusation and screen, bonus included,
    /// are treated as plain trivia. Trivia and evidence together must be a positive multiple of
    /// five, with evidence exactly at each fifth position, and at least one accusation must come
    /// after all of them.
    /// </summary>
    internal IReadOnlyList<MysteryStep> MysterySteps()
    {
        var kinds = new List<string>();
        var texts = new List<string>();
        using (var questions = OpenQuestions())
        using (var command = new SqliteCommand("SELECT question_type,question " + MysteryOrder, questions))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
            {
                var kind = Text(reader, "question_type").ToLowerInvariant();
                kinds.Add(kind == "evidence" || kind == "accusation" || kind == "screen" ? kind : string.Empty);
                texts.Add(Text(reader, "question"));
            }
        // For example, 15 trivia rows give three trivia rounds, while 12 or 0 rows throw.
        var trivia_questions = kinds.Count(kind => kind is "" or "evidence");
        var accusations = kinds.Count(kind => kind == "accusation");
        if (trivia_questions < MysteryQuestionsPerRound || trivia_questions % MysteryQuestionsPerRound != 0)
            throw new InvalidOperationException("This case file is incomplete: its trivia rounds must each contain five questions.");
        if (accusations < 1) throw new InvalidOperationException("This case file is incomplete: it has no accusation questions.");
        // Accusations, and any screens after the last trivia row, belong to the round after the
        // trivia rounds.
        var trivia_rounds = trivia_questions / MysteryQuestionsPerRound;
        var steps = new List<MysteryStep>();
        var question = 0;
        var accusation = 0;
        for (var index = 0; index < kinds.Count; index++)
        {
            var kind = kinds[index];
            // A screen takes the round of the next trivia question, capped at one past the trivia
            // rounds: after 7 trivia questions it is round 2, and after all 15 it is round 4. Its
            // number is 0, which MysteryRoundSizes uses to leave it out.
            if (kind == "screen") { steps.Add(new(kind, Math.Min(question / MysteryQuestionsPerRound + 1, trivia_rounds + 1), 0, texts[index])); continue; }
            if (kind == "accusation")
            {
                // question counts the trivia rows seen so far, so any accusation placed before the
                // last trivia row throws.
                if (question < trivia_questions) throw new InvalidOperationException("This case file is incomplete: an accusation question comes before the last trivia round.");
                // Accusations are numbered 1, 2 and so on within the final round and carry no
                // text.
                steps.Add(new(kind, trivia_rounds + 1, ++accusation, "")); continue;
            }
            // This is the position within the round, from 1 to 5. The check requires evidence at 5
            // and only there, so an evidence row at position 3 throws, and so does a plain row at
            // position 5.
            var number = question % MysteryQuestionsPerRound + 1;
            if ((kind == "evidence") != (number == MysteryQuestionsPerRound)) throw new InvalidOperationException($"This case file is incomplete: check round {question / MysteryQuestionsPerRound + 1}, question {number}.");
            steps.Add(new(kind, question / MysteryQuestionsPerRound + 1, number, ""));
            question++;
        }
        return steps;
    }

    /// <summary>
    /// Counts the numbered steps per round, dropping screens, whose number is 0. Three trivia
    /// rounds and two accusations give [5, 5, 5, 2]. Rounds come out in ascending order, and a
    /// round made only of screens has no entry.
    /// </summary>
    internal static int[] MysteryRoundSizes(IReadOnlyList<MysteryStep> steps)
    {
        return steps.Where(step => step.Number > 0)
            .GroupBy(step => step.Round).OrderBy(group => group.Key).Select(group => group.Count()).ToArray();
    }

    /// <summary>
    /// Loads every step through SelectMysteryStep and throws at the first one that cannot be
    /// played. A screen needs an image, an evidence step a non-blank answer, and trivia and
    /// accusation steps four non-blank choices. Each step opens its own connection, and errors
    /// raised inside SelectMysteryStep surface with their own messages.
    /// </summary>
    internal void ValidateMysteryCase(IReadOnlyList<MysteryStep> steps)
    {
        for (var index = 0; index < steps.Count; index++)
        {
            var question = SelectMysteryStep(index, steps);
            var valid = question.Kind == "screen" ? !string.IsNullOrWhiteSpace(question.ImagePath)
                : question.Kind == "evidence" ? !string.IsNullOrWhiteSpace(question.CorrectAnswer)
                : question.Answers.Length == 4 && question.Answers.All(answer => !string.IsNullOrWhiteSpace(answer));
            if (!valid) throw new InvalidOperationException($"This case file is incomplete: check step {index + 1} ({question.Question}).");
        }
    }

    /// <summary>
    /// Works like CreateRuntimeRounds, but takes the row count of each round from
    /// MysteryRoundSizes. Question 5 is named Bonus in every round but the last, so [5, 5, 5, 2]
    /// gives 'Round 1-Bonus' to 'Round 3-Bonus', then 'Round 4-1' and 'Round 4-2' for the
    /// accusations.
    /// </summary>
    internal void CreateMysteryRuntimeRounds(int[] sizes)
    {
        using var runtime = OpenRuntime();
        using var transaction = runtime.BeginTransaction();
        Execute(runtime, transaction, "DELETE FROM Results");
        Execute(runtime, transaction, "DELETE FROM Rounds");
        for (var round = 1; round <= sizes.Length; round++)
            for (var question = 1; question <= sizes[round - 1]; question++)
            {
                using var command = new SqliteCommand("INSERT INTO Rounds (RoundID,RoundName,RoundNumber,MaxScore) VALUES (@id,@name,@round,0)", runtime, transaction);
                command.Parameters.AddWithValue("@id", Guid.NewGuid().ToString("N"));
                command.Parameters.AddWithValue("@name", $"Round {round}-{(round < sizes.Length && question == 5 ? "Bonus" : question)}");
                command.Parameters.AddWithValue("@round", round);
                command.ExecuteNonQuery();
            }
        transaction.Commit();
    }

    /// <summary>
    /// Builds the playable question for one step. The step supplies kind, round and number, while
    /// text and media come from the matching row.
    /// </summary>
    internal GameQuestion SelectMysteryStep(int index, IReadOnlyList<MysteryStep> steps)
    {
        var step = steps[index];
        using var questions = OpenQuestions();
        // The index is a position in the list MysterySteps built. Both queries use MysteryOrder,
        // so steps and rows stay in line.
        using var command = new SqliteCommand("SELECT * " + MysteryOrder + " LIMIT 1 OFFSET @offset", questions);
        command.Parameters.AddWithValue("@offset", index);
        using var reader = command.ExecuteReader();
        if (!reader.Read()) throw new InvalidOperationException("The case has no more steps.");
        var (image, answer_image) = ResolveRuntimeImagePaths(Text(reader, "image_name"));
        var video = ResolveMedia(AppPaths.Video, Text(reader, "video_name"));
        var audio = ResolveMedia(AppPaths.Audio, Text(reader, "mp3_name"));
        // Screens carry four empty choices, no answer or letter, number 0 and a zero value; only
        // their text and media matter.
        if (step.Kind == "screen") return new(Text(reader, "id"), Text(reader, "question"), Text(reader, "category"), new[] { "", "", "", "" }, "", "", Text(reader, "notes"), "", image, answer_image, video, audio, false, false, step.Round, 0, 0, step.Kind);
        if (step.Kind == "evidence")
        {
            var answer = Text(reader, "a4");
            if (string.IsNullOrWhiteSpace(answer)) throw new InvalidOperationException("An Evidence Question in this case has no answer.");
            return new(Text(reader, "id"), Text(reader, "question"), Text(reader, "category"), [],
                answer, "Bonus", Text(reader, "notes"), Text(reader, "fun_fact"), image, answer_image, video, audio,
                true, false, step.Round, step.Number, step.Round * 5, step.Kind);
        }
        var letter = Text(reader, "answer_letter").ToUpperInvariant();
        // answer_letter 'A' to 'D' maps to slots 0 to 3 and anything else to -1. Only accusations
        // use it, and for them -1 throws.
        var forced = letter.Length == 1 && letter[0] is >= 'A' and <= 'D' ? letter[0] - 'A' : -1;
        var four = new[] { Text(reader, "a1"), Text(reader, "a2"), Text(reader, "a3"), Text(reader, "a4") };
        string[] answers_display;
        string correct;
        int correct_slot;
        if (step.Kind == "accusation")
        {
            if (forced < 0) throw new InvalidOperationException("An accusation question in this case has no answer letter.");
            // Accusation choices keep their stored order, so the stored letter still points at the
            // right one.
            answers_display = four;
            correct_slot = forced;
            correct = four[forced];
        }
        else
        {
            // Trivia takes a4 as correct, shuffles the wrong answers and draws a slot from 0 to 3
            // for the correct one, filling the rest around it. With correct_slot 1 the display is
            // wrong[0], correct, wrong[1], wrong[2], and the letter is 'B'.
            correct = four[3];
            var wrong = four.Take(3).OrderBy(_ => _random.Next()).ToArray();
            correct_slot = _random.Next(4);
            answers_display = new string[4];
            for (int slot = 0, next = 0; slot < 4; slot++)
                answers_display[slot] = slot == correct_slot ? correct : wrong[next++];
        }
        return new(Text(reader, "id"), Text(reader, "question"), Text(reader, "category"), answers_display,
            correct, ((char)('A' + correct_slot)).ToString(), Text(reader, "notes"), Text(reader, "fun_fact"), image, answer_image, video, audio,
            false, false, step.Round, step.Number, step.Round * 5, step.Kind);
    }

    /// <summary>
    /// Opens a new connection to the active question file with the password and hands it to the
    /// caller, who must dispose it. A missing file throws FileNotFoundException before any
    /// connection is made.
    /// </summary>
    private static DatabaseConnection OpenQuestions()
    {
        if (!File.Exists(AppPaths.QuestionDatabase)) throw new FileNotFoundException("ActiveCase.db3 was not found.", AppPaths.QuestionDatabase);
        DatabaseConnection connection = new($"Data Source={AppPaths.QuestionDatabase};Version=3;Password={QuestionPassword};");
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Does the same for the runtime database, which is opened without a password.
    /// </summary>
    internal static DatabaseConnection OpenRuntime()
    {
        if (!File.Exists(AppPaths.RuntimeDatabase)) throw new FileNotFoundException("db.db3 was not found.", AppPaths.RuntimeDatabase);
        var connection = new DatabaseConnection($"Data Source={AppPaths.RuntimeDatabase};Version=3;");
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Runs a query outside any transaction and returns its first value as an int.
    /// </summary>
    private static int Scalar(DatabaseConnection connection, string sql, params (string Name, object Value)[] parameters)
        => Scalar(connection, null, sql, parameters);

    /// <summary>
    /// Convert.ToInt32 narrows the 64-bit value SQLite returns for COUNT(*).
    /// </summary>
    private static int Scalar(DatabaseConnection connection, SqliteTransaction? transaction, string sql, params (string Name, object Value)[] parameters)
    {
        using var command = new SqliteCommand(sql, connection, transaction);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        return Convert.ToInt32(command.ExecuteScalar());
    }

    private static void Execute(DatabaseConnection connection, SqliteTransaction transaction, string sql)
    {
        using var command = new SqliteCommand(sql, connection, transaction);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Finds a column by name ignoring case and returns its value as trimmed text. A missing column
    /// or a NULL gives an empty string, so callers can read optional columns such as answer_letter
    /// or fun_fact from files that lack them.
    /// </summary>
    private static string Text(SqliteDataReader reader, string name)
    {
        for (var index = 0; index < reader.FieldCount; index++)
        {
            if (string.Equals(reader.GetName(index), name, StringComparison.OrdinalIgnoreCase))
                return reader.IsDBNull(index) ? string.Empty : Convert.ToString(reader.GetValue(index))?.Trim() ?? string.Empty;
        }
        return string.Empty;
    }

    /// <summary>
    /// Keeps only the file name part of the stored value and joins it to folder. A blank name gives
    /// an empty string instead of a path.
    /// </summary>
    private static string ResolveMedia(string folder, string fileName)
        => string.IsNullOrWhiteSpace(fileName) ? string.Empty : Path.Combine(folder, Path.GetFileName(fileName));

    /// <summary>
    /// Turns an image_name into the file names it stands for. The directory part is dropped, and a
    /// name with no DUAL_ anywhere in it, in any case, maps to itself. A DUAL_ name always yields
    /// an _A file and a _B file: 'DUAL_map.png', 'DUAL_map_A.png' and 'DUAL_map_B.png' all give
    /// 'DUAL_map_A.png' and 'DUAL_map_B.png'.
    /// </summary>
    private static string[] ExpandImageNames(string fileName)
    {
        var clean_name = Path.GetFileName((fileName ?? string.Empty).Trim());
        if (clean_name.Length == 0) return [];

        const string marker = "DUAL_";
        if (!clean_name.Contains(marker, StringComparison.OrdinalIgnoreCase)) return [clean_name];
        var extension = Path.GetExtension(clean_name);
        var stem = Path.GetFileNameWithoutExtension(clean_name);
        // A trailing _A or _B on the stem is removed first so that it is not doubled.
        if (stem.EndsWith("_A", StringComparison.OrdinalIgnoreCase) || stem.EndsWith("_B", StringComparison.OrdinalIgnoreCase))
            stem = stem[..^2];
        return [stem + "_A" + extension, stem + "_B" + extension];
    }

    /// <summary>
    /// Adds the bare file name to missing when the name is non-blank and no such file exists in
    /// folder.
    /// </summary>
    private static void Check(string folder, string fileName, ICollection<string> missing)
    {
        var path = string.IsNullOrWhiteSpace(fileName) ? string.Empty : Path.Combine(folder, Path.GetFileName(fileName));
        if (!string.IsNullOrWhiteSpace(fileName) && !File.Exists(path)) missing.Add(Path.GetFileName(fileName));
    }

    /// <summary>
    /// Records one media file under a key of remote folder plus name, such as '/audio/intro.mp3'. A
    /// repeat of the same key replaces the earlier entry with an identical one.
    /// </summary>
    private static void AddReference(IDictionary<string, MediaReference> references, string remoteFolder, string localFolder, string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return;
        var clean_name = Path.GetFileName(fileName);
        if (clean_name.Length == 0) return;
        var key = remoteFolder + "/" + clean_name;
        references[key] = new MediaReference(remoteFolder, clean_name, Path.Combine(localFolder, clean_name));
    }
}
