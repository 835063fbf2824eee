namespace Dynamics365Extension
{
    /// <summary>
    /// The kind of request a CrmEntitySettings object drives.
    /// </summary>
    internal enum CrmEntityOperations
    {
        Create,
        Update
    }
}
