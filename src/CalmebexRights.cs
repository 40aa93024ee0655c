using System;

namespace Calmebex.ServiceLibrary
{
  /// <summary>
  /// Defines permissions for sharing and providing applications
  /// </summary>
  [Flags]
  public enum CalmebexRights : ulong
  {
    /// <summary>
    /// Nothing can will be read. (needed as a dummy so that flags still work, zero is a reserved constant for no flags)
    /// </summary>
    None = 0,
    /// <summary>
    /// Deprecated: Skips any checks for permissions on files, filenames will not be hided.
    /// </summary>
    SpecialPermissions = 4,
  }
}
