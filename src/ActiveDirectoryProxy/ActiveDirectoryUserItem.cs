/*
 * Holds one directory user's identity fields, domain, status and a list of group entries, filled
 * through the set and add methods and read back through the get methods. parseGroup is a separate
 * helper that pulls the leading name out of a comma-separated group string and does not touch the
 * stored list.
 */
using System;
using System.Collections.Generic;

namespace ActiveDirectoryProxy
{
    public class ActiveDirectoryUserItem
    {
        public string username = "";
        public string userprincipalname = "";
        /// <summary>
        /// Group entries are stored exactly as passed to addGroup or addGroups, duplicates
        /// included.
        /// </summary>
        public List<string> roles = new List<string>();

        public String name { get; set; }
        public String email;
        public string domain;

        public String status;

        public bool isDummy;

        public void setUsername(string aUsername)
        {
            this.username = aUsername;
        }

        public string getUsername()
        {
            return this.username;
        }

        public void setUserprincipalname(string aUserprincipalname)
        {
            this.userprincipalname = aUserprincipalname;
        }

        public string getUserprincipalname()
        {
            return this.userprincipalname;
        }

        public void setName(string aName)
        {
            this.name = aName;
        }

        public string getName(){
            return this.name;
        }

        public void setEmail(string aEmail)
        {
            this.email = aEmail;
        }

        public string getEmail()
        {
            return this.email;
        }

        public void setDomain(string aDomain)
        {
            this.domain = aDomain;
        }

        public string getDomain()
        {
            return this.domain;
        }
        
        public string getStatus()
        {
            return this.status;
        }

        /// <summary>
        /// Returns the live list, not a copy, so changes made by the caller alter this user's
        /// groups.
        /// </summary>
        public List<String> getGroups()
        {
            return this.roles;
        }

        /// <summary>
        /// Takes the text between index 3 and the first comma. For example, "CN=Admins,OU=Groups"
        /// has its comma at 9, giving Substring(3, 6) = "Admins"; a missing comma, or one at index
        /// 3 or lower, returns "".
        /// </summary>
        public string parseGroup(string group)
        {
            if (group.IndexOf(",") > 3)
                return group.Substring(3, group.IndexOf(",") - 3);
            else
                return "";
        }

        public void addGroup(string group)
        {
            this.roles.Add(group);
        }

        public void addGroups(string[] groups)
        {
            this.roles.AddRange(groups);
        }
    }
}
