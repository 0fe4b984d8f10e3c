// Imported by Models/Incident.cs, Intervention.cs and ProtectionState.cs; it holds no type.
namespace Guardian.Core.Utils { }
