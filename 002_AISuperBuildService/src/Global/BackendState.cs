namespace AISuperBuildService.Global
{
    public class BackendState
    {
        // The names are the status strings sent to the client.
        public enum TaskStatus
        {
            processing,
            completed,
            failed,
            cancelled
        }

        // Command line that starts the evaluation engine (appsettings EvaluationEngine:Command). It
        // runs in the service's output folder and gets "<job.json> <result.xlsx>" appended.
        public static string EngineCommand = "";
    }
}
