/*
 * Stores the IClient given to its constructor in a read-only field and exposes nothing else.
 */
using AISuperBuild.Services.ClientService;

namespace AISuperBuild.ViewModels
{
    public class AssistantViewModel : BaseViewModel
    {
        private readonly IClient _clientService;
        public AssistantViewModel(IClient clientService)
        {
            _clientService = clientService;
        }
    }
}
