namespace SecureEdgeService.Service
{
    /**
     * Serves the tray app's requests on the service's named pipe from the moment it is created
     */
    public interface INamedPipeCommunicationService
    {
    }
}
