using System.Threading.Tasks;
using System.IO;
using System.Text.Json;
using System;
using System.Net.Http;  
using BelsaNor.LoadPage.UserDB;
using BelsaNor.UserDB;

namespace BelsaNor
{
    public class GetUserData
    {
        /// <summary>
        /// Remote store that every existence check, download and upload in this class goes through.
        /// </summary>
        private readonly Storage _storage;
        private readonly string _baseFolder;

        public GetUserData(Storage storage, string baseFolder)
        {
            _storage = storage;
            _baseFolder = baseFolder;
        }

        public async Task<UserData> LoadConfig()
        {
            string userEmail = Path.GetFileName(_baseFolder);
            string configFileName = $"{userEmail}/config.json";
            // Each call gets its own temp file, which it deletes after use.
            string tempConfigPath = Path.Combine(Path.GetTempPath(), $"config_{Guid.NewGuid():N}.json");
            
            try
            {
                // A failed check throws, so only a config that is really missing is replaced by
                // the default one.
                if (!await CheckConfigExists(configFileName))
                {
                    return await CreateAndUploadDefaultConfig(userEmail, configFileName, tempConfigPath);
                }

                return await DownloadAndParseConfig(configFileName, tempConfigPath);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task UpdateConfig(UserData updatedUserData)
        {
            string userEmail = Path.GetFileName(_baseFolder);
            string configFileName = $"{userEmail}/config.json";
            // A fresh GUID name per call keeps concurrent updates, or an update running alongside
            // LoadConfig, from sharing one temp file.
            string tempConfigPath = Path.Combine(Path.GetTempPath(), $"config_{Guid.NewGuid():N}.json");

            try
            {
                string updatedJsonContent = JsonSerializer.Serialize(updatedUserData);
                await File.WriteAllTextAsync(tempConfigPath, updatedJsonContent);

                // Uploads to the same remote name that LoadConfig checks and downloads, so the
                // next load reads this record.
                await _storage.UploadFileAsync(tempConfigPath, configFileName);
                File.Delete(tempConfigPath);
            }
            catch (Exception)
            {
                throw;
            }
        }

        private async Task<bool> CheckConfigExists(string configFileName)
        {
            try
            {
                return await _storage.CheckFileExistsAsync(configFileName);
            }
            catch (Exception)
            {
                throw;
            }
        }

        private async Task<UserData> CreateAndUploadDefaultConfig(string userEmail, string configFileName, string tempConfigPath)
        {
            UserData defaultUserData = new UserData
            {
                Username = userEmail, // Use email as Username
                Baud = "500000", // Default Baud rate
                Member = "FREE", // Default member
                LogPar = "calibrate.csv" // Default log parameter file
            };

            string defaultJsonContent = JsonSerializer.Serialize(defaultUserData);
            await File.WriteAllTextAsync(tempConfigPath, defaultJsonContent);

            await _storage.UploadFileAsync(tempConfigPath, configFileName);
            File.Delete(tempConfigPath);

            // Returns the in-memory default rather than downloading and parsing what was just
            // uploaded.
            return defaultUserData;
        }

        private async Task<UserData> DownloadAndParseConfig(string configFileName, string tempConfigPath)
        {
            await _storage.DownloadFileAsync(configFileName, tempConfigPath);

            string jsonContent = await File.ReadAllTextAsync(tempConfigPath);
            // Deserialize returns null when the file holds the JSON literal null; that case throws
            // here instead of handing a null UserData back to LoadConfig.
            var userData = JsonSerializer.Deserialize<UserData>(jsonContent) 
                ?? throw new InvalidOperationException("Failed to deserialize the configuration file.");

            File.Delete(tempConfigPath);
            return userData;
        }
    }
}
