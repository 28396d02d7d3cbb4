namespace CLCore.Updater
{
    /// <summary>Avance de CloneClientDirectory.</summary>
    public class CloneProgress
    {
        public long CompletedBytes { get; set; }

        public long TotalBytes { get; set; }

        /// <summary>Archivo que se esta copiando; null en el informe final.</summary>
        public string CurrentFile { get; set; }
    }
}
