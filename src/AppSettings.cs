/*
 * Typed settings bound from the host configuration by section and property name, so a key such as
 * Settings:BackupFolder fills ServiceSettings.BackupFolder; the host registers one instance shared
 * by every service.
 */
using System;
using System.Collections.Generic;

namespace EasyService
{
    public class AppSettings
    {
        public ServiceSettings Settings { get; set; }
        public SmtpSettings Smtp { get; set; }
    }

    public class ServiceSettings
    {
        public TimeSpan MaintenanceStartTimeSpan { get; set; }
        public TimeSpan BackupStartTimeSpan { get; set; }
        public TimeSpan EmailSendTimeSpan { get; set; }
        public string ConnectionString { get; set; }
        public string BackupFolder { get; set; }
        public string UpdateFolder { get; set; }
    }

    public class SmtpSettings
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string From { get; set; }
        /// <summary>
        /// Each address becomes one recipient of every mail sent.
        /// </summary>
        public List<string> To { get; set; }
    }
}
