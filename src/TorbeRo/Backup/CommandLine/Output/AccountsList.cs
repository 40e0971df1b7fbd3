/*
 * Holds a list of accounts plus an MbsUser string as a data contract for command output.
 * AddAccountToList wraps its four values in a nested Account and appends it. ClearList empties the
 * list and leaves MbsUser as it is.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace TorbeRo.Backup.CommandLine.Output
{
    [DataContract]
    [Serializable]
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = false)]
    public class AccountsList
    {
        [DataMember]
        public List<Account> Accounts = new List<Account>();
        [DataMember]
        public string MbsUser { get; set; }

        public void AddAccountToList(Guid id, string name, string spaceused, string error)
        {
            Account account = new Account(id, name, spaceused, error);
            Accounts.Add(account); 
        }
        public void ClearList() { Accounts.Clear(); }

        [DataContract]
        [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = false)]
        public class Account
        {
            /// <summary>
            /// Leaves every member at its default; the other constructor copies its four arguments
            /// as given.
            /// </summary>
            public Account()
            {
            }
            public Account(Guid id, string name, string spaceused, string error)
            {
                Id = id;
                Name = name;
                SpaceUsed = spaceused;
                Error = error;
            }
            [DataMember]
            public Guid Id { get; set; }
            [DataMember]
            public string Name { get; set; }
            [DataMember]
            public string SpaceUsed { get; set; }
            [DataMember]
            public string Error { get; set; }
        }
    }
}
