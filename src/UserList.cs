/*
 * Stores users as three parallel lists in which the same index gives a user's id, name and hero
 * URL; lookups find a name's index and read the other lists there.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;


public class UserList : ScriptableObject
{
	public List<int> userIds = new List<int>();
	public List<string> usernames = new List<string>();
	public List<string> heroUrls = new List<string>();

	public void CheckDataIntegrity()
	{
		// If the lengths differ the index pairing cannot be relied on, so all three lists are
		// cleared.
		if (userIds.Count != usernames.Count ||
		    usernames.Count != heroUrls.Count)
		{
			Debug.Log("Missing data in userList! Clearing data...");
			userIds.Clear ();
			usernames.Clear();
			heroUrls.Clear();
		}
	}

	public List<string> GetMatchingNames(string word, int max)
	{
		List<string> usernameList = new List<string>();

		// An empty word returns the first max names; otherwise names are matched by
		// case-insensitive prefix in list order, stopping once max are found.
		if (word == String.Empty)
			return IEnumerableExtension.ToList(usernames.Take(max));

		foreach (string username in usernames)
		{
			if (username.StartsWith(word,System.StringComparison.OrdinalIgnoreCase))
			{
				usernameList.Add(username);
				if (usernameList.Count == max)
					break;
			}
		}
		return usernameList;
	}

	public string GetHeroUrlForUsername(string username)
	{
		// Needs an exact, case-sensitive name match; an unknown name gives an empty string.
		int index = usernames.IndexOf (username);
		if (index != -1)
			return heroUrls[index];

		return string.Empty;
	}

	public int GetUserIdForUsername(string username)
	{
		// An unknown name returns -1, which is the IndexOf result itself.
		int index = usernames.IndexOf (username);
		if (index != -1)
			return userIds[index];

		return index;
	}
}
