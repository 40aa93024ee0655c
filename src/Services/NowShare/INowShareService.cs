using Microsoft.SharePoint;
using System;
using System.IO;

namespace Calmebex.ServiceLibrary.Services.NowShare
{
  /// <summary>
  /// Adds SharePoint file and stream loading on top of the ICalmebexService operations.
  /// </summary>
  public interface INowShareService : ICalmebexService
  {
    void LoadOntology(SPFile ontologyFile, Uri ontologyUri);
    void LoadGraphFromStream(StreamReader reader, Uri ontologyUri);
  }
}
