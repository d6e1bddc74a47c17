/*
 * Exception with a fixed message saying that replacing the running launcher needs a separate
 * update process.
 */
using System;

namespace CalneFen.Setup {
 internal sealed class ExternalUpdateHostRequiredException : InvalidOperationException {
  internal ExternalUpdateHostRequiredException()
   : base("Замена работающего лаунчера требует отдельного процесса обновления.") { }
 }
}
