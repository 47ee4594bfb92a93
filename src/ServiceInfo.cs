/*
 * Two plain data holders with no logic: ServiceInfo carries a service's names, start mode, state
 * and delayed-start flag, and SSServiceDefinition carries a service name, a default state and an
 * optional flag.
 */
namespace NordeTia
{
    public class ServiceInfo
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string StartMode { get; set; }
        public string State { get; set; }
        public bool DelayedAutoStart { get; set; }
    }

    public class SSServiceDefinition
    {
        public string ServiceName { get; set; }
        public string DefaultState { get; set; }
        public bool IsOptional { get; set; }
    }
}
