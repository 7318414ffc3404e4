 
 /*
  * Holds device-flow codes from the server, or the server's error text.
  */
 namespace GarlaRo.Auth
 {
      public class DeviceToken
     {
        public string UserCode {get; set;}
        public string DeviceCode {get; set;}

        public string Error {get; set;}
    }
 }
