namespace ConfigurationManagement.Common
{
    /// <summary>
    /// Entrada de la bitácora: categoría, tipo de evento y título
    /// </summary>
    public class LogEntry
    {
        public string category;
        public string traceEventType;
        public string title;

        public override string ToString()
        {
            return category + " - " + traceEventType + " - " + title;
        }
    }
}
