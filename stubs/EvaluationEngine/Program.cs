// Stand-in for the evaluation engine (a RAG pipeline with an LLM judge over local models or an
// OpenAI/Azure API) that 002_AISuperBuildService starts as a process; the real one is not available here.
// Usage: EvaluationEngine <job.json> <result.xlsx>
// Each multiple-choice question is answered with the option sharing most words with the question and
// the text of its reference file; the metrics are word overlaps of the same texts. The result sheet has
// the columns ResultManager reads and a last row for the averages.
// Exit codes: 0 done, 8 API authentication failed (API type set without a key).
using System.Text.Json;
using System.Text.RegularExpressions;
using NPOI.XSSF.UserModel;

var job = JsonDocument.Parse(File.ReadAllText(args[0])).RootElement;
if (job.GetProperty("openai_api_type").GetString() != "" && job.GetProperty("openai_api_key").GetString() == "")
{
    return 8;
}

var workbook = new XSSFWorkbook();
var sheet = workbook.CreateSheet("result");
string[] header = { "question", "recall_by_content", "recall_by_token", "accuracy_by_answer", "response", "faithfulness_by_answer" };
var headerRow = sheet.CreateRow(0);
for (int i = 0; i < header.Length; i++)
{
    headerRow.CreateCell(i).SetCellValue(header[i]);
}

int n = 0;
double sumContent = 0, sumToken = 0;
foreach (var qa in job.GetProperty("qalist").EnumerateArray())
{
    Thread.Sleep(300); // stands for the model's time, so a running task can be polled and cancelled
    string prompt = qa.GetProperty("question").GetString();
    string reference = qa.GetProperty("reference").GetString();
    var context = Words(File.Exists(reference) ? File.ReadAllText(reference) : "");
    var lines = prompt.Split('\n');
    var question = Words(string.Join("\n", lines[..^4]));
    var known = new HashSet<string>(question.Concat(context));

    string choice = "", response = "";
    double best = 0;
    foreach (var option in lines[^4..])
    {
        double share = Share(Words(option[3..]), known);
        if (share > best)
        {
            best = share;
            choice = option[..1];
            response = option[3..];
        }
    }

    double recallContent = Share(Words(qa.GetProperty("answer_content").GetString()), context);
    double recallToken = Share(question, context);
    var row = sheet.CreateRow(++n);
    row.CreateCell(0).SetCellValue(prompt);
    row.CreateCell(1).SetCellValue(recallContent);
    row.CreateCell(2).SetCellValue(recallToken);
    // -1: could not be scored (no answer chosen / no reference text to judge against)
    row.CreateCell(3).SetCellValue(choice == "" ? -1 : choice == qa.GetProperty("answer").GetString() ? 1 : 0);
    row.CreateCell(4).SetCellValue(choice);
    row.CreateCell(5).SetCellValue(context.Count == 0 ? -1 : Share(Words(response), context));
    sumContent += recallContent;
    sumToken += recallToken;
}

var last = sheet.CreateRow(n + 1);
last.CreateCell(0).SetCellValue("average");
last.CreateCell(1).SetCellValue(n == 0 ? 0 : sumContent / n);
last.CreateCell(2).SetCellValue(n == 0 ? 0 : sumToken / n);
using (var fs = File.Create(args[1]))
{
    workbook.Write(fs);
}
return 0;

static HashSet<string> Words(string text) => Regex.Matches(text.ToLowerInvariant(), @"\w+").Select(m => m.Value).ToHashSet();

static double Share(HashSet<string> words, HashSet<string> known) => words.Count == 0 ? 0 : words.Count(known.Contains) / (double)words.Count;
