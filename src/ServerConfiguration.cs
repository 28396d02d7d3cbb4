namespace CLCore.Models
{
    /// <summary>Datos de un servidor que ClientFolders necesita para ubicar su cliente.</summary>
    public class ServerConfiguration
    {
        public string ServerName { get; set; }

        public string ExecutableName { get; set; }
    }
}
