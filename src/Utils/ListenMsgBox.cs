/*
 * Holds one process-wide flag, CNmsgBox, which stays false until some code sets it.
 */
namespace GalneTix.Utils {
   class ListenMsgBox {
      public static bool CNmsgBox;
   }
}
