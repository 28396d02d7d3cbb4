namespace CLCore
{
    public static class Constants
    {
        /// <summary>Ruta del cliente que indica la configuracion del launcher; null hasta que el launcher la fija.</summary>
        public static string ClientPath { get; set; }
    }
}
