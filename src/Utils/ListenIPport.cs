namespace GalneTix.Utils {
   /// <summary>
   /// Loopback address and port are kept as strings for building URLs. They are mutable statics, so
   /// a change affects every later reader.
   /// </summary>
   public class ListenIPport{
      public static string IPaddress = "127.0.0.1";
      public static string CustPort = "7860";
   }
}
