namespace Melmedex.Rsm.StorageManagement.UserProxy.OS
{
   using System.IO;
   using System.Threading;

   /// <summary>
   /// Copies one file in blocks, so that a long copy can be stopped partway through.
   /// </summary>
   internal static class FileCopyUnmanaged
   {
      private const int BufferSize = 1024 * 1024;

      /// <summary>
      /// Copies <paramref name="source"/> over <paramref name="target"/> and gives the target the source's
      /// modification time. A volatile source may still be written by others while it is read. When
      /// <paramref name="cancelEvent"/> is signaled the copy stops, leaving a partial target.
      /// </summary>
      internal static void CopyFile(FileInfo source, FileInfo target, bool isVolatile, WaitHandle cancelEvent)
      {
         FileShare share = isVolatile ? FileShare.ReadWrite | FileShare.Delete : FileShare.Read;
         bool cancelled = false;
         using (var input = new FileStream(source.FullName, FileMode.Open, FileAccess.Read, share))
         using (var output = new FileStream(target.FullName, FileMode.Create, FileAccess.Write, FileShare.None))
         {
            var buffer = new byte[BufferSize];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
               if (cancelEvent != null && cancelEvent.WaitOne(0))
               {
                  cancelled = true;
                  break;
               }
               output.Write(buffer, 0, read);
            }
         }

         if (!cancelled)
         {
            source.Refresh();
            File.SetLastWriteTimeUtc(target.FullName, source.LastWriteTimeUtc);
         }
         target.Refresh();
      }
   }
}
