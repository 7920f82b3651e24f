/*
 * Reads and writes the logged-in user's profile held in GlobalDataManager.UserData.
 * GetUserConfiguration copies six fields into a separate UserConfig object, so edits to that copy
 * do not touch the shared record. The two update methods instead change the shared record in place
 * and then save it through a GetUserData object built from the global storage and its current
 * user. Missing user data is logged and ends the call, while any other exception is logged and
 * then rethrown to the caller.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using BelsaNor.LoadPage.VolvoNative;
using BelsaNor.UserDB;

namespace BelsaNor.MainPage.Account
{
    /// <summary>
    /// Holds the profile fields shown to the user. It has no Read field, which is saved separately
    /// by UpdateAndSaveReadStatus.
    /// </summary>
    public class UserConfig
    {
        public string Name { get; set; }
        public string Username { get; set; }
        public string Car { get; set; }
        public int Year { get; set; }
        public string VIN { get; set; }
        public string Transmission { get; set; }
    }

    public class UserService
    {
        public event Action<string> LogMessage;

        public UserConfig GetUserConfiguration()
        {
            
            try
            {
                var userData = GlobalDataManager.UserData;

                if (userData != null)
                {
                    return new UserConfig
                    {
                        Name = userData.Name,
                        Username = userData.Username,
                        Car = userData.Car,
                        Year = userData.Year,
                        VIN = userData.VIN,
                        Transmission = userData.Transmission
                    };
                }
                else
                {
                    LogMessage?.Invoke("User data not found");
                    // Callers must handle null, which means no user record is loaded, as distinct
                    // from an exception, which means copying failed.
                    return null;
                }
            }
            catch (Exception ex)
            {
                LogMessage?.Invoke($"Error loading user configuration: {ex.Message}");
                throw;
            }
        }
        public async Task UpdateAndSaveUserConfiguration(string name, string username, string car, int year, string vin, string transmission)
        {
            try
            {

                UserData currentUser = GlobalDataManager.UserData;
                
                if (currentUser == null)
                {
                    LogMessage?.Invoke("User data not found in GlobalDataManager.");
                    return;
                }

                // Update the in-memory user data
                currentUser.Name = name;
                // The shared record is changed before the save is attempted, so if UpdateConfig
                // throws, the new values stay in memory even though they may not have been stored.
                currentUser.Username = username;
                currentUser.Car = car;
                currentUser.Year = year;
                currentUser.VIN = vin;
                currentUser.Transmission = transmission;

                // Save the updated configuration to Firebase
                var saveDataObject = new GetUserData(GlobalDataManager.Storage, GlobalDataManager.Storage.GetCurrentUser());
                await saveDataObject.UpdateConfig(currentUser);

                LogMessage?.Invoke("Configuration updated and saved successfully.");
            }
            catch (Exception ex)
            {
                LogMessage?.Invoke("Error updating and saving configuration: " + ex.Message);
                throw;
            }
        }

        public async Task UpdateAndSaveReadStatus(string read)
        {
            try
            {
                UserData currentUser = GlobalDataManager.UserData;
                
                if (currentUser == null)
                {
                    LogMessage?.Invoke("User data not found in GlobalDataManager.");
                    return;
                }

                // Update the in-memory user data
                currentUser.Read = read;

                // Save the updated configuration to Firebase
                var saveDataObject = new GetUserData(GlobalDataManager.Storage, GlobalDataManager.Storage.GetCurrentUser());
                // Only Read changes here, but the whole in-memory record is passed to
                // UpdateConfig, the same call the configuration update uses.
                await saveDataObject.UpdateConfig(currentUser);

                LogMessage?.Invoke("Read status updated and saved successfully.");
            }
            catch (Exception ex)
            {
                LogMessage?.Invoke("Error updating and saving Read status: " + ex.Message);
                throw;
            }
        }
    }
}
