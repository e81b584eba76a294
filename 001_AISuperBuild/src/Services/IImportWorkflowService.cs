namespace AISuperBuild.Services
{
    /// <summary>
    /// Lets the user pick a package and runs the import wizard on it; true after a successful import.
    /// </summary>
    public interface IImportWorkflowService
    {
        Task<bool> StartImportProcessAsync(bool isSetupMode);
    }
}
