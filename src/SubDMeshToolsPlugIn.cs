namespace SubDMeshTools
{
    /// <summary>
    /// The class the host loads; the commands and components register themselves.
    /// </summary>
    public class SubDMeshToolsPlugIn : Rhino.PlugIns.PlugIn
    {
    }
}
