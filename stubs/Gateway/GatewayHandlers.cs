// Stand-in for the app's PHP gateway: one small handler per form "method", answering what HandleSocialEvents and the receivers read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Gateway
{
    public partial class GatewayServer
    {
        static string S(object o)
        {
            return Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture);
        }

        static string TF(JToken v)
        {
            return v != null && (bool)v ? "t" : "f";
        }

        static JArray Ids(JObject row, string key)
        {
            if (!(row[key] is JArray))
            {
                row[key] = new JArray();
            }
            return (JArray)row[key];
        }

        static bool Has(JObject row, string key, int id)
        {
            return Ids(row, key).Any(x => (int)x == id);
        }

        static void Toggle(JObject row, string key, int id, bool on)
        {
            JArray a = Ids(row, key);
            a.Where(x => (int)x == id).ToList().ForEach(x => x.Remove());
            if (on)
            {
                a.Add(id);
            }
        }

        static int Me(Req q)
        {
            return q.user != null ? (int)q.user["id"] : -1;
        }

        static int LevelStart(int level)
        {
            return 50 * level * (level - 1);
        }

        static int Level(int points)
        {
            int l = 1;
            while (LevelStart(l + 1) <= points)
            {
                l++;
            }
            return l;
        }

        static string[] List(string csv)
        {
            return csv.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
        }

        bool NeedUser(Req q, JObject r)
        {
            if (q.user == null)
            {
                Fail(r, "Please log in first");
            }
            return q.user != null;
        }

        JObject NewUser(string name, string email, string password)
        {
            return Add("users", new JObject
            {
                ["username"] = name, ["email"] = email, ["pw"] = Md5(password), ["session"] = string.Empty, ["created"] = Now(),
                ["displayName"] = name, ["description"] = string.Empty, ["location"] = string.Empty, ["points"] = 0, ["tokens"] = 0,
                ["category"] = 0, ["sharing"] = 0, ["viewing"] = 0, ["language"] = "en-GB", ["curriculum"] = 1, ["heroUID"] = string.Empty
            });
        }

        void LoggedIn(JObject r, JObject u)
        {
            u["session"] = Md5(Guid.NewGuid().ToString());
            dirty.Add("users");
            int points = (int)u["points"];
            int level = Level(points);
            r["UserUID"] = S(u["id"]);
            r["UserName"] = u["username"];
            r["DisplayName"] = u["displayName"];
            r["Email"] = u["email"];
            r["session_token"] = u["session"];
            Policies(r, u);
            r["points"] = points;
            r["tokens"] = S(u["tokens"]);
            r["LevelNum"] = S(level);
            r["LevelName"] = "Level " + level;
            r["language_code"] = u["language"];
            r["curriculum"] = S(u["curriculum"]);
            r["heroUID"] = u["heroUID"];
            r["AccountCreationDate"] = u["created"];
            r["isTeacher"] = (bool?)u["teacher"] == true ? 1 : 0;
            r["banComments"] = (bool?)ById("categories", (int)u["category"])?["banComments"] == true ? 1 : 0;
            if ((bool?)u["group"] == true)
            {
                string className = (string)ById("categories", (int)u["category"])?["name"] ?? string.Empty;
                r["groupStudents"] = new JArray(Rows("users").Where(x => x != u && (int)x["category"] == (int)u["category"] && (bool?)x["group"] != true && (bool?)x["teacher"] != true).Select(x => new JObject
                {
                    ["UserUID"] = S(x["id"]), ["UserName"] = x["username"], ["PictureUrl"] = string.Empty, ["LevelNum"] = S(Level((int)x["points"])),
                    ["Designs"] = S(LiveDesigns().Count(d => (int)d["owner"] == (int)x["id"])), ["CategoryName"] = className
                }));
            }
        }

        // The class's group account named in the form's groupUsername, through which its pupils log in with its password.
        JObject Group(Req q)
        {
            JObject g = q["groupUsername"] != string.Empty ? UserByName(q["groupUsername"]) : null;
            return g != null && (bool?)g["group"] == true ? g : null;
        }

        JObject PointsInfo(JObject u, int added)
        {
            int points = (int)u["points"];
            int level = Level(points);
            return new JObject
            {
                ["points_added"] = added, ["current_points"] = points, ["level_end"] = S(LevelStart(level + 1)),
                ["points_required"] = S(LevelStart(level)), ["level"] = S(level), ["title"] = "Level " + level, ["tokens"] = 0 // a points award gives no tokens
            };
        }

        void Policies(JObject r, JObject u)
        {
            r["CategoryUID"] = S(u["category"]);
            r["SharingPolicy"] = S(u["sharing"]);
            r["ViewingPolicy"] = S(u["viewing"]);
            JObject c = Rows("competitions").LastOrDefault(x => string.Compare((string)x["end_date"] ?? "9", Now()) > 0);
            if (c != null)
            {
                JObject e = Rows("entries").FirstOrDefault(x => (int)x["competition"] == (int)c["id"] && (int)x["user"] == (int)u["id"]);
                r["ValidCompetition"] = new JObject { ["id"] = S(c["id"]), ["title"] = c["title"], ["description"] = c["description"], ["end_date"] = c["end_date"], ["user_submission"] = (string)e?["design"] ?? string.Empty };
            }
        }

        IEnumerable<JObject> LiveDesigns()
        {
            return Rows("designs").Where(d => !(bool)d["deleted"]);
        }

        bool Visible(JObject d, Req q)
        {
            return (bool)d["shared"] || (int)d["owner"] == Me(q);
        }

        JObject Row(JObject d, Req q)
        {
            JObject o = ById("users", (int)d["owner"]) ?? new JObject();
            string uid = (string)d["uid"];
            int me = Me(q);
            JObject r = new JObject
            {
                ["DesignUID"] = uid, ["OwnerUID"] = S(d["owner"]), ["OwnerName"] = (string)o["username"] ?? string.Empty,
                ["Type"] = S(d["type"]), ["CreationDate"] = d["created"], ["ModificationDate"] = d["modified"], ["ParentUID"] = d["parent"],
                ["DisplayName"] = d["title"], ["PictureUrl"] = baseUrl + "assets/designs/" + uid + ".png",
                ["ThumbnailUrl"] = baseUrl + "assets/designs/thumbs/" + uid + ".png", ["Likes"] = S(Ids(d, "likes").Count),
                ["ViewCount"] = S(d["views"]), ["Comments"] = S(Rows("comments").Count(c => (string)c["design"] == uid)),
                ["Description"] = d["desc"], ["language_code"] = d["lang"], ["cost"] = S(d["cost"]), ["HasReplayData"] = TF(d["replay"]),
                ["bg_color"] = d["bg"], ["IsLikedByMe"] = Has(d, "likes", me) ? "1" : "0", ["IsFavorited"] = Has(d, "favs", me) ? "1" : "0",
                ["IsShared"] = TF(d["shared"]), ["IsCustomisable"] = TF(d["custom"]), ["hot_score"] = d["modified"]
            };
            JArray tags = new JArray(Ids(d, "tags").Select(t => new JObject { ["user_id"] = S(t["user"]), ["TagText"] = t["text"] }));
            r["DesignTags"] = tags;
            if ((string)d["parent"] != string.Empty)
            {
                JObject p = By("designs", "uid", (string)d["parent"]) ?? new JObject { ["owner"] = 0, ["title"] = string.Empty, ["lang"] = string.Empty };
                r["ParentDisplayName"] = p["title"];
                r["ParentOwnerUID"] = S(p["owner"]);
                r["ParentOwnerName"] = (string)ById("users", (int)p["owner"])?["username"] ?? string.Empty;
                r["ParentLanguageCode"] = p["lang"];
            }
            if ((int)d["challengeId"] > 0)
            {
                r["challenge_id"] = S(d["challengeId"]);
                r["challenge_type"] = S(d["challengeType"]);
                r["challenge_title"] = (string)ById("challenges", (int)d["challengeId"])?["title"] ?? string.Empty;
            }
            JObject entry = Rows("entries").FirstOrDefault(e => (string)e["design"] == uid);
            if (entry != null)
            {
                r["competition_id"] = S(entry["competition"]);
                r["competition_title"] = "Competition " + entry["competition"];
                r["winner_status"] = entry["status"];
            }
            return r;
        }

        static double Hot(JObject d)
        {
            double hours = (DateTime.UtcNow - DateTime.Parse((string)d["modified"])).TotalHours;
            return (Ids(d, "likes").Count * 3 + (int)d["views"] + 1) / Math.Pow(hours + 2, 1.5);
        }

        IEnumerable<JObject> Sort(IEnumerable<JObject> list, string orderBy, string showBy)
        {
            Func<JObject, double> key = orderBy == "likes" ? d => Ids(d, "likes").Count : orderBy == "views" ? d => (int)d["views"]
                : orderBy == "hot" ? Hot : (Func<JObject, double>)(d => DateTime.Parse((string)d["modified"]).Ticks);
            return showBy == "asc" ? list.OrderBy(key) : list.OrderByDescending(key);
        }

        bool Matches(JObject d, string keywords)
        {
            string owner = (string)ById("users", (int)d["owner"])?["username"] ?? string.Empty;
            string text = (d["title"] + " " + d["desc"] + " " + owner + " " + string.Join(" ", Ids(d, "tags").Select(t => (string)t["text"]))).ToLowerInvariant();
            return List(keywords.ToLowerInvariant()).All(w => text.Contains(w));
        }

        void Designs(JObject r, Req q, IEnumerable<JObject> list)
        {
            int offset = q.Int("Offset");
            r["offset"] = offset;
            r["Date"] = Now();
            r["designs"] = new JArray(list.Skip(offset).Take(q.Int("Limit", 50)).Select(d => Row(d, q)));
        }

        void GetMatchingLevels(Req q, JObject r)
        {
            int me = Me(q);
            string words = q["Keywords"].Trim();
            IEnumerable<JObject> list = q.Bool("MyDesigns") ? LiveDesigns().Where(d => (int)d["owner"] == me) : LiveDesigns().Where(d => Visible(d, q));
            if (q.Int("OwnerUID", -1) >= 0)
            {
                list = list.Where(d => (int)d["owner"] == q.Int("OwnerUID"));
            }
            if (q.f.ContainsKey("Type") && q.Int("Type", -1) >= 0)
            {
                list = list.Where(d => (int)d["type"] == q.Int("Type"));
            }
            if (q.Bool("IsFavorited"))
            {
                list = list.Where(d => Has(d, "favs", me));
            }
            if (q.Bool("IsFeatured") || q.Bool("HallOfFame"))
            {
                list = list.Where(d => (bool?)d["featured"] == true);
            }
            int cid = q.Int("competitionId", -1);
            if (words.StartsWith("_cid"))
            {
                int.TryParse(words.Substring(4), out cid);
            }
            if (cid > 0)
            {
                list = list.Where(d => Rows("entries").Any(e => (string)e["design"] == (string)d["uid"] && (int)e["competition"] == cid));
            }
            else if (words.StartsWith("_challenge"))
            {
                int ch;
                int.TryParse(words.Substring(10), out ch);
                list = list.Where(d => (int)d["challengeId"] == ch);
            }
            else if (words != string.Empty)
            {
                list = list.Where(d => Matches(d, words));
            }
            string scope = q["Scope"].ToLowerInvariant();
            int category = q.user != null ? (int)q.user["category"] : 0;
            if ((scope.Contains("class") || scope.Contains("school")) && category != 0)
            {
                list = list.Where(d => (int?)ById("users", (int)d["owner"])?["category"] == category);
            }
            Designs(r, q, Sort(list, q["OrderBy"], q["ShowBy"]));
        }

        JObject Design(Req q, JObject r, string key = "DesignUID")
        {
            JObject d = By("designs", "uid", q[key]);
            if (d == null || (bool)d["deleted"])
            {
                Fail(r, "This design could not be found");
                return null;
            }
            return d;
        }

        JObject OwnDesign(Req q, JObject r, string key = "DesignUID")
        {
            JObject d = NeedUser(q, r) ? Design(q, r, key) : null;
            if (d != null && (int)d["owner"] != Me(q))
            {
                Fail(r, "This design belongs to another user");
                return null;
            }
            return d;
        }

        void SaveDesign(Req q, JObject r)
        {
            if (!NeedUser(q, r))
            {
                return;
            }
            string uid = q["DesignUID"];
            JObject d = By("designs", "uid", uid);
            if (d != null && (int)d["owner"] != Me(q))
            {
                Fail(r, "This design belongs to another user");
                return;
            }
            if (d == null)
            {
                d = Add("designs", new JObject
                {
                    ["uid"] = uid, ["owner"] = Me(q), ["created"] = Now(), ["views"] = 0, ["deleted"] = false, ["data"] = string.Empty,
                    ["challengeId"] = 0, ["challengeType"] = 0, ["saves"] = 0, ["lang"] = q.user["language"]
                }, false);
            }
            d["parent"] = q["ParentUID"];
            d["title"] = q["DisplayName"];
            d["desc"] = q["Description"];
            d["bg"] = q.f.ContainsKey("bgColor") ? q["bgColor"] : (string)d["bg"] ?? string.Empty;
            d["cost"] = q.Int("Cost");
            d["type"] = q.Int("Type");
            d["other"] = q["OtherData"];
            d["meshes"] = q["MeshesUsed"];
            d["shared"] = q.Bool("IsShared");
            d["custom"] = q.Bool("IsCustomisable");
            d["replay"] = q.Bool("HasReplayData");
            d["camera"] = q["CameraData"];
            d["version"] = q["version"];
            d["modified"] = Now();
            d["saves"] = (int)d["saves"] + 1;
            if (q.f.ContainsKey("Data"))
            {
                d["data"] = q["Data"];
            }
            SetTags(d, q["Tags"], Me(q), true, true);
            dirty.Add("designs");
            r["DesignUID"] = uid;
            r["effortScore"] = (int)d["saves"];
        }

        void SetTags(JObject row, string csv, int user, bool adding, bool replace = false)
        {
            JArray tags = Ids(row, "tags");
            string[] texts = csv.Split(',').Select(x => x.Trim()).Where(x => x != string.Empty).ToArray();
            foreach (JToken t in tags.Where(t => (int)t["user"] == user && (replace || texts.Contains((string)t["text"]))).ToList())
            {
                t.Remove();
            }
            if (adding)
            {
                foreach (string text in texts)
                {
                    tags.Add(new JObject { ["user"] = user, ["text"] = text });
                }
            }
        }

        void PreviewDesign(Req q, JObject r)
        {
            JObject d = Design(q, r);
            if (d == null)
            {
                return;
            }
            if (!Visible(d, q) && !q.f.ContainsKey("Force"))
            {
                Fail(r, "This design is not shared");
                return;
            }
            r.Merge(Row(d, q));
            r["Data"] = d["data"];
            r["OtherData"] = d["other"];
            r["CameraData"] = d["camera"];
            r["AppVersion"] = (string)d["version"] ?? string.Empty;
        }

        void GetDesignData(Req q, JObject r)
        {
            JObject d = Design(q, r);
            if (d != null)
            {
                r["DesignUID"] = d["uid"];
                r["encode"] = d["data"];
                r["OtherData"] = d["other"];
                r["CameraData"] = d["camera"];
                r["AppVersion"] = (string)d["version"] ?? string.Empty;
            }
        }

        void PurchaseDesign(Req q, JObject r)
        {
            JObject d = NeedUser(q, r) ? Design(q, r, "originalUID") : null;
            if (d == null)
            {
                return;
            }
            // The buyer's tokens are spent by the app itself (UsedTokens -> AwardTokens); the owner earns them here.
            int cost = (int)d["cost"];
            JObject owner = ById("users", (int)d["owner"]);
            if (owner != null)
            {
                owner["tokens"] = (int)owner["tokens"] + cost;
            }
            dirty.Add("users");
            string newUid = (string)d["uid"];
            if (!q.Bool("ignoreCopy"))
            {
                JObject copy = (JObject)d.DeepClone();
                newUid = Guid.NewGuid().ToString();
                copy["uid"] = newUid;
                copy["owner"] = Me(q);
                copy["parent"] = d["uid"];
                copy["created"] = copy["modified"] = Now();
                copy["views"] = 0;
                copy["likes"] = new JArray();
                copy["favs"] = new JArray();
                copy["shared"] = false;
                Add("designs", copy, false);
            }
            r["newUID"] = newUid;
            r["originalUID"] = d["uid"];
            r["tokens"] = S(q.user["tokens"]);
        }

        JObject CommentRow(JObject c, Req q)
        {
            JObject u = ById("users", (int)c["user"]) ?? new JObject();
            JArray rates = Ids(c, "rates");
            JToken mine = rates.FirstOrDefault(x => (int)x["user"] == Me(q));
            return new JObject
            {
                ["CommentUID"] = S(c["id"]), ["UserUID"] = S(c["user"]), ["UserName"] = (string)u["username"] ?? string.Empty,
                ["PictureUrl"] = string.Empty, ["Text"] = c["text"], ["Date"] = c["date"], ["Likes"] = S(rates.Count(x => (int)x["rate"] > 0)),
                ["Dislikes"] = S(rates.Count(x => (int)x["rate"] < 0)), ["MyRate"] = S(mine != null ? (int)mine["rate"] : 0),
                ["language_code"] = c["lang"], ["parent_id"] = S(c["parent"])
            };
        }

        void Comments(Req q, JObject r, Func<JObject, bool> which)
        {
            string uid = q["DesignUID"];
            HashSet<string> existing = new HashSet<string>(List(q["existing_ids"]));
            JArray rows = new JArray(Rows("comments").Where(c => (string)c["design"] == uid && !existing.Contains(S(c["id"])) && which(c))
                .OrderByDescending(c => (int)c["id"]).Take(q.Int("Limit", 100)).Select(c => CommentRow(c, q)));
            r["DesignUID"] = uid;
            if (q.f.ContainsKey("lookingForId"))
            {
                r["lookingForId"] = q["lookingForId"];
            }
            r["comments"] = rows;
        }

        void AddComment(Req q, JObject r)
        {
            JObject d = NeedUser(q, r) ? Design(q, r) : null;
            if (d == null)
            {
                return;
            }
            JObject c = Add("comments", new JObject
            {
                ["design"] = d["uid"], ["user"] = Me(q), ["text"] = q["Text"], ["date"] = Now(), ["lang"] = q.user["language"],
                ["parent"] = q.Int("parent_id", -1), ["rates"] = new JArray()
            });
            int latest = q.Int("LatestID");
            if ((int)d["owner"] != Me(q))
            {
                Notify((int)d["owner"], "comment", (string)q.user["username"], (string)d["uid"], q["Text"]);
            }
            foreach (string name in List(q["mentions"]))
            {
                JObject u = UserByName(name.TrimStart('@'));
                if (u != null)
                {
                    Notify((int)u["id"], "mention", (string)q.user["username"], (string)d["uid"], q["Text"]);
                }
            }
            Comments(q, r, x => (int)x["id"] > latest || x == c);
        }

        JObject OwnComment(Req q, JObject r)
        {
            JObject c = NeedUser(q, r) ? ById("comments", q.Int("comment_id")) : null;
            r["comment_id"] = q["comment_id"];
            if (c == null || ((int)c["user"] != Me(q) && (int?)By("designs", "uid", (string)c["design"])?["owner"] != Me(q)))
            {
                Fail(r, "This comment could not be changed");
                return null;
            }
            dirty.Add("comments");
            return c;
        }

        void Notify(int user, string type, string text, string target, string message)
        {
            Add("notifications", new JObject
            {
                ["user"] = user, ["type_of"] = type, ["text"] = text, ["text_argument"] = string.Empty, ["target_id"] = target,
                ["icon_url"] = string.Empty, ["message"] = message, ["message_argument"] = string.Empty, ["is_localized"] = 0,
                ["created_at"] = Now(), ["shown"] = false, ["closed"] = false
            });
        }

        // A library row (owner 0, no user) goes out as OwnerUID -1, the app's "no owner"; 0 there means its own unowned mesh, which a save claims and uploads.
        JObject MeshRow(JObject m, Req q)
        {
            int me = Me(q);
            string uid = (string)m["uid"];
            JObject drawer = Rows("drawers").FirstOrDefault(x => (int)x["user"] == me && (string)x["mesh"] == uid);
            JArray tags = new JArray(Ids(m, "tags").Select(t => new JObject { ["user_id"] = S(t["user"]), ["TagText"] = t["text"], ["language_code"] = m["lang"] }));
            JObject r = new JObject
            {
                ["MeshUID"] = uid, ["ModificationDate"] = m["modified"], ["DisplayName"] = m["name"], ["description"] = m["desc"],
                ["type"] = S(m["type"]), ["picture_url"] = baseUrl + "assets/meshes/" + uid + ".jpg", ["large_picture_url"] = baseUrl + "assets/meshes/" + uid + "_lrg.jpg",
                ["language_code"] = m["lang"], ["OwnerUID"] = S((int)m["owner"] == 0 ? -1 : (int)m["owner"]), ["OwnerName"] = (string)ById("users", (int)m["owner"])?["username"] ?? string.Empty,
                ["IsPublic"] = TF(m["public"]), ["UseCount"] = S(m["uses"]), ["source_link"] = (string)m["source"] ?? string.Empty,
                ["unlocked"] = TF((int)m["owner"] == me || Rows("unlocks").Any(x => (int)x["user"] == me && (string)x["mesh"] == uid)),
                ["cost"] = S(m["cost"]), ["category"] = (int)m["type"] == 3 && (int)m["owner"] != me ? "_community" : m["category"], ["data_url"] = baseUrl + "assets/meshes/" + uid + ".msh"
            };
            r["MyTags"] = tags;
            if (drawer != null)
            {
                r[(bool)drawer["voxel"] ? "vmd_id" : (int)m["type"] >= 100 ? "hmd_id" : "md_id"] = S(drawer["id"]);
            }
            return r;
        }

        JArray Meshes(IEnumerable<JObject> list, Req q)
        {
            return new JArray(list.Select(m => MeshRow(m, q)));
        }

        IEnumerable<JObject> MyDrawer(Req q, bool voxel)
        {
            HashSet<string> ids = new HashSet<string>(Rows("drawers").Where(x => (int)x["user"] == Me(q) && (bool)x["voxel"] == voxel).Select(x => (string)x["mesh"]));
            return Rows("meshes").Where(m => ids.Contains((string)m["uid"]));
        }

        JObject OwnMesh(Req q, JObject r, JObject m)
        {
            if (m == null || !NeedUser(q, r) || (int)m["owner"] != Me(q))
            {
                Fail(r, "This shape could not be found");
                return null;
            }
            dirty.Add("meshes");
            r["MeshUID"] = m["uid"];
            return m;
        }

        void Drawer(Req q, bool adding)
        {
            bool voxel = q.Bool("IsVoxel");
            Remove("drawers", x => (int)x["user"] == Me(q) && (string)x["mesh"] == q["MeshUID"] && (bool)x["voxel"] == voxel);
            if (adding)
            {
                Add("drawers", new JObject { ["user"] = Me(q), ["mesh"] = q["MeshUID"], ["voxel"] = voxel, ["toy"] = q.Bool("IsToyDesigner") });
            }
        }

        JObject ChallengeRow(JObject c, Req q)
        {
            JObject d = By("designs", "uid", (string)c["template"]);
            JObject r = d != null ? Row(d, q) : new JObject();
            JArray stars = Ids(c, "ratings");
            r.Merge(new JObject
            {
                ["id"] = S(c["id"]), ["title"] = c["title"], ["description"] = c["description"], ["module"] = S(c["module"]),
                ["challenge_type"] = S(c["type"]), ["template_uid"] = c["template"], ["author_id"] = S(c["author"]),
                ["author_name"] = (string)ById("users", (int)c["author"])?["username"] ?? string.Empty, ["created_at"] = c["created"],
                ["best_time_ms"] = S(c["bestTimeMs"]), ["language_code"] = c["lang"], ["rating"] = S(stars.Count > 0 ? stars.Average(x => (int)x["stars"]) : 0),
                ["status"] = (string)Rows("userChallenges").FirstOrDefault(x => (int)x["user"] == Me(q) && (int)x["challenge"] == (int)c["id"])?["status"] ?? string.Empty
            });
            return r;
        }

        void Challenges(JObject r, string key, IEnumerable<JObject> list, Req q)
        {
            r[key] = new JArray(list.Select(c => ChallengeRow(c, q)));
        }

        JObject UserChallenge(Req q, string design)
        {
            JObject uc = Rows("userChallenges").FirstOrDefault(x => (int)x["user"] == Me(q) && (int)x["challenge"] == q.Int("challengeId") && (string)x["design"] == design);
            if (uc == null)
            {
                uc = Add("userChallenges", new JObject { ["user"] = Me(q), ["challenge"] = q.Int("challengeId"), ["design"] = design, ["created"] = Now() });
            }
            uc["status"] = q["status"];
            uc["updated"] = Now();
            dirty.Add("userChallenges");
            return uc;
        }

        void Store(string table, Req q)
        {
            JObject row = new JObject { ["user"] = Me(q), ["date"] = Now() };
            foreach (KeyValuePair<string, string> kv in q.f.Where(kv => kv.Key != "password" && kv.Key != "token" && kv.Key != "clearPassword"))
            {
                row[kv.Key] = kv.Value;
            }
            Add(table, row);
        }

        void Unavailable(JObject r)
        {
            Fail(r, "This service is not available on this server");
        }

        void Flag(Req q, JObject r, string name)
        {
            if (NeedUser(q, r))
            {
                JObject flags = q.user["flags"] as JObject ?? new JObject();
                flags[name] = q.f.ContainsKey("tutorialName") ? q["tutorialName"] : q.f.ContainsKey("completionName") ? q["completionName"] : Now();
                q.user["flags"] = flags;
                dirty.Add("users");
            }
        }

        void Login(Req q, JObject r)
        {
            JObject u = q.Bool("useToken") ? ById("users", q.Int("user_id", -1)) : UserByName(q["username"]);
            if (u == null)
            {
                Fail(r, "There's no user with that username");
                r["failReason"] = 1;
                return;
            }
            string secret = q.Bool("useToken") ? (string)u["session"] : (string)u["pw"];
            if (q.f.ContainsKey("groupUsername"))
            {
                JObject g = Group(q);
                secret = g != null && g != u && (int)g["category"] == (int)u["category"] && (bool?)u["teacher"] != true ? (string)g["pw"] : null;
            }
            if (string.IsNullOrEmpty(secret) || Md5(q["token"] + secret) != q["password"])
            {
                Fail(r, "Your password is wrong");
                r["failReason"] = 0;
                return;
            }
            LoggedIn(r, u);
        }

        void CreateUser(Req q, JObject r, string name, string email, string password, JObject group = null)
        {
            if (name.Trim() == string.Empty || UserByName(name) != null || (email != string.Empty && UserByName(email) != null))
            {
                Fail(r, "That username is taken");
                r["failReason"] = 0;
                r["suggested_username"] = FreeName(name);
                return;
            }
            JObject u = NewUser(name.Trim(), email, password);
            if (q.f.ContainsKey("language_code")) u["language"] = q["language_code"];
            if (group != null)
            {
                u["pw"] = group["pw"];
                u["category"] = group["category"];
            }
            LoggedIn(r, u);
        }

        string FreeName(string name)
        {
            Random rnd = new Random();
            string n = name;
            while (n == string.Empty || UserByName(n) != null)
            {
                n = (name == string.Empty ? "Maker" : name) + rnd.Next(10, 10000);
            }
            return n;
        }

        void UserInfo(Req q, JObject r)
        {
            JObject u = ById("users", q.Int("UserUID", Me(q)));
            if (u == null)
            {
                Fail(r, "This user could not be found");
                return;
            }
            int id = (int)u["id"];
            List<JObject> designs = LiveDesigns().Where(d => (int)d["owner"] == id && (d["shared"].Value<bool>() || id == Me(q))).ToList();
            int level = Level((int)u["points"]);
            r["UserUID"] = S(id);
            r["UserName"] = u["username"];
            r["Description"] = u["description"];
            r["Location"] = u["location"];
            r["AccountCreationDate"] = u["created"];
            r["Designs"] = designs.Count;
            r["Views"] = designs.Sum(d => (int)d["views"]);
            r["Likes"] = designs.Sum(d => Ids(d, "likes").Count);
            r["Downloads"] = (int?)u["stlDownloads"] ?? 0;
            r["Comments"] = Rows("comments").Count(c => (int)c["user"] == id);
            r["Followers"] = S(Rows("users").Count(x => Has(x, "following", id)));
            r["IsFollowedByMe"] = q.user != null && Has(q.user, "following", id) ? "1" : "0";
            r["LevelName"] = "Level " + level;
            r["LevelNum"] = S(level);
            r["tokens"] = S(u["tokens"]);
            r["mentions"] = Rows("notifications").Count(n => (int)n["user"] == id && (string)n["type_of"] == "mention");
            r["heroUID"] = u["heroUID"];
        }

        void Follow(Req q, JObject r, JObject other, bool on)
        {
            if (other == null || !NeedUser(q, r))
            {
                Fail(r, "This user could not be found");
                return;
            }
            Toggle(q.user, "following", (int)other["id"], on);
            dirty.Add("users");
            r["UserUID"] = S(other["id"]);
            if (on)
            {
                Notify((int)other["id"], "follow", (string)q.user["username"], S(q.user["id"]), string.Empty);
            }
        }

        void SetUserInfo(Req q, JObject r)
        {
            JObject u = q.user;
            if (!NeedUser(q, r))
            {
                return;
            }
            if (q.f.ContainsKey("DisplayName"))
            {
                u["displayName"] = q["DisplayName"];
            }
            if (q.f.ContainsKey("Description"))
            {
                u["description"] = q["Description"];
            }
            if (q.f.ContainsKey("Email"))
            {
                if (q["Email"] != string.Empty && Rows("users").Any(x => x != u && (string)x["email"] == q["Email"]))
                {
                    Fail(r, "That email address is already used");
                    return;
                }
                u["email"] = q["Email"];
            }
            if (q.f.ContainsKey("schoolName"))
            {
                u["location"] = q["schoolName"];
            }
            if (q["newPassword"] != string.Empty)
            {
                u["pw"] = Md5(q["newPassword"]);
            }
            if (q.f.ContainsKey("CategoryUID") && q.Int("CategoryUID") > 0)
            {
                u["category"] = q.Int("CategoryUID");
            }
            if (q.f.ContainsKey("language"))
            {
                u["language"] = q["language"];
            }
            dirty.Add("users");
            Policies(r, u);
        }

        void VerifyCode(Req q, JObject r)
        {
            JObject code = Rows("codes").FirstOrDefault(c => string.Equals((string)c["code"], q.f.ContainsKey("qrString") ? q["qrString"] : q["Code"], StringComparison.OrdinalIgnoreCase));
            if (code == null)
            {
                Fail(r, "This code is not valid");
                return;
            }
            r["CodeUID"] = S(code["id"]);
            r["CodeDescription"] = (string)code["description"] ?? string.Empty;
            r["CategoryUID"] = S(code["category"]);
            r["SharingPolicy"] = S((int?)code["sharing"] ?? 0);
            r["ViewingPolicy"] = S((int?)code["viewing"] ?? 0);
            JArray categories = new JArray(Rows("categories").Select(c => new JObject { ["CategoryUID"] = S(c["id"]), ["CategoryName"] = c["name"] }));
            r["Categories"] = categories;
            if (q.user != null)
            {
                q.user["category"] = code["category"];
                q.user["sharing"] = (int?)code["sharing"] ?? 0;
                q.user["viewing"] = (int?)code["viewing"] ?? 0;
                dirty.Add("users");
            }
        }

        void UnlockMeshes(Req q, JObject r, IEnumerable<string> ids)
        {
            foreach (string id in ids.Where(id => !Rows("unlocks").Any(x => (int)x["user"] == Me(q) && (string)x["mesh"] == id)))
            {
                Add("unlocks", new JObject { ["user"] = Me(q), ["mesh"] = id, ["created_at"] = Now() });
            }
        }

        void MeshInfo(Req q, JObject r, bool voxel)
        {
            string category = q["category"];
            IEnumerable<JObject> list = category == "_community" ? Rows("meshes").Where(m => (bool)m["public"] && (int)m["owner"] != Me(q))
                : category.StartsWith("_") ? Rows("meshes").Where(m => (int)m["owner"] == Me(q)).Union(MyDrawer(q, voxel)).Where(m => (string)m["category"] == category)
                : Rows("meshes").Where(m => (string)m["category"] == category);
            JArray meshes = Meshes(list.Where(m => voxel ? (int)m["type"] == 3 : (int)m["type"] != 3), q);
            r["category"] = category;
            r["meshesFound"] = new JObject { ["meshes"] = meshes };
            if (q.f.ContainsKey("shapeExplorer"))
            {
                r["shapeExplorer"] = 1;
            }
        }

        void SetDesignFiles(Req q, JObject r, string uid)
        {
            foreach (KeyValuePair<string, byte[]> f in q.files)
            {
                string name = f.Key == "SnapshotData" ? "designs/" + uid + ".png" : f.Key == "ThumbnailData" ? "designs/thumbs/" + uid + ".png"
                    : "designs/" + f.Key.ToLowerInvariant() + "/" + uid + (f.Key == "Data" ? ".mp4" : f.Key.StartsWith("STL") ? ".stl" : ".bin");
                PutAsset(name, f.Value);
            }
            r["MessageID"] = q["MessageID"];
            r["PopReceipt"] = q["PopReceipt"];
        }

        Action<Req, JObject> SetUser(string key, Func<Req, JToken> value)
        {
            return (q, r) =>
            {
                if (NeedUser(q, r))
                {
                    q.user[key] = value(q);
                    dirty.Add("users");
                }
            };
        }

        Action<Req, JObject> EditDesign(string key, Action<Req, JObject> edit)
        {
            return (q, r) =>
            {
                JObject d = OwnDesign(q, r, key);
                if (d != null)
                {
                    edit(q, d);
                    dirty.Add("designs");
                }
            };
        }

        Dictionary<string, Action<Req, JObject>> Handlers()
        {
            Action<Req, JObject> ok = (q, r) => { };
            Action<Req, JObject> none = (q, r) => Unavailable(r);
            Action<Req, JObject> noWork = (q, r) => Fail(r, "Nothing to do");
            Dictionary<string, Action<Req, JObject>> h = new Dictionary<string, Action<Req, JObject>>();
            foreach (string m in new[] { "LoginWithQR", "LoginWithWeChat", "CleverPreLogin", "LoginWithClever", "PolarPreLogin", "UnlinkPolarAccount",
                "GoogleAuthPreLogin", "SchoologyAuthPreLogin", "LoginWithSchoology", "LoginWithSchoologyAppAuth", "LoginWithGoogleFirebase",
                "LoginWithGoogleAppAuth", "LoginWithGoogle", "SendForgetPasswordLink", "ExportDesignToSTL", "SetExportFlag", "GetBuyOptions",
                "GetDeliveryPrice", "SavedFreePrintVoucher", "SliceDesignForPrinting", "GetTimeUntilDesignSliced", "CheckTeacherPin" })
            {
                h[m] = none;
            }
            foreach (string m in new[] { "GetDesignsToRender", "GetDesignsToExport", "GetDesignsToTest", "GetDesignsToBabylonify", "GetMeshesToImport",
                "GetDesignsToSlice", "GetTestMeshId", "GetGeneratorData" })
            {
                h[m] = noWork;
            }
            foreach (string m in new[] { "EmailExceptionDetails", "EmailCrashReport", "EmailUserQuestion", "SendScreenData", "SendSchoolDetails",
                "AddNotificationDeviceToken", "LogHighGenerateCount", "UserPlayedVideo", "UserEditingDesign", "AddToUserMetricTally", "HitFunnelEvent",
                "UploadMeshForValidation", "SubmitRealNameAndCurriculum" })
            {
                string table = m.StartsWith("Email") || m == "SendScreenData" ? "reports" : "events";
                h[m] = (q, r) =>
                {
                    Store(table, q);
                    foreach (KeyValuePair<string, byte[]> f in q.files)
                    {
                        PutAsset("uploads/" + Guid.NewGuid().ToString("N") + "_" + f.Key, f.Value);
                    }
                };
            }
            foreach (string m in new[] { "UserHasLevelledUp", "UserHasSeenLevelUp", "UserCompletedTutorial", "UserCreatedFirstDesign", "AddUserCompletionByName" })
            {
                string name = m;
                h[m] = (q, r) => Flag(q, r, name);
            }

            h["LoginUser"] = Login;
            h["CreateAccountWithUsername"] = (q, r) =>
            {
                JObject g = Group(q);
                if (q.f.ContainsKey("groupUsername") && (g == null || Md5(q["token"] + g["pw"]) != q["password"]))
                {
                    Fail(r, "Your password is wrong");
                    return;
                }
                CreateUser(q, r, q["username"], string.Empty, q["password"], g);
            };
            h["CreateAccount"] = (q, r) => CreateUser(q, r, q["email"], q["email"], q["password"]);
            h["LoginOrCreateUser"] = (q, r) =>
            {
                JObject u = UserByName(q["email"]);
                if (u == null)
                {
                    CreateUser(q, r, q["email"], q["email"], q["password"]);
                }
                else if (Md5(q["token"] + u["pw"]) == q["passwordToLogin"])
                {
                    LoggedIn(r, u);
                }
                else
                {
                    Fail(r, "Your password is wrong");
                    r["failReason"] = 0;
                }
            };
            h["TestOfflineCredentials"] = (q, r) =>
            {
                JObject u = UserByName(q["username"]);
                r["startSync"] = q.Bool("startSync") ? "1" : "0";
                if (u == null || ((string)u["pw"] != q["password"] && (string)u["pw"] != Md5(q["clearPassword"])))
                {
                    Fail(r, u == null ? "There's no user with that username" : "Your password is wrong");
                }
            };
            h["LogoutUser"] = (q, r) =>
            {
                if (q.user != null)
                {
                    q.user["session"] = string.Empty;
                    dirty.Add("users");
                }
            };
            h["GetRandomUsername"] = (q, r) => r["username"] = FreeName(q["original"]);
            h["ChangePassword"] = SetUser("pw", q => Md5(q["newPassword"]));
            h["ChangeUsername"] = (q, r) =>
            {
                if (!NeedUser(q, r))
                {
                    return;
                }
                if (q["newUsername"].Trim() == string.Empty || UserByName(q["newUsername"]) != null)
                {
                    Fail(r, "That username is taken");
                    return;
                }
                q.user["username"] = q["newUsername"].Trim();
                dirty.Add("users");
                r["username"] = q.user["username"];
            };
            h["SetUserInfo"] = SetUserInfo;
            h["SetUserCurriculum"] = SetUser("curriculum", q => q.Int("curriculum"));
            h["SetLanguage"] = SetUser("language", q => q["language_code"]);
            h["GetUserInfo"] = UserInfo;
            h["GetUserName"] = (q, r) =>
            {
                JObject u = ById("users", q.Int("UserUID", -1));
                r["ItemUID"] = q["ItemUID"];
                r["ItemType"] = q["ItemType"];
                r["UserUID"] = u != null ? S(u["id"]) : "-1";
                r["UserName"] = (string)u?["username"] ?? string.Empty;
            };
            h["GetUserLevelTitle"] = (q, r) =>
            {
                if (NeedUser(q, r))
                {
                    r["languageCode"] = q["languageCode"];
                    r["title"] = "Level " + Level((int)q.user["points"]);
                }
            };
            h["AwardPoints"] = (q, r) =>
            {
                if (!NeedUser(q, r))
                {
                    return;
                }
                int added = q.Int("pointsValue");
                q.user["points"] = (int)q.user["points"] + added;
                dirty.Add("users");
                if (!q.Bool("silent"))
                {
                    r["new_points_info"] = PointsInfo(q.user, added);
                }
            };
            h["AwardTokens"] = (q, r) =>
            {
                if (NeedUser(q, r))
                {
                    q.user["tokens"] = Math.Max(0, (int)q.user["tokens"] + q.Int("tokens"));
                    dirty.Add("users");
                    r["tokens"] = S(q.user["tokens"]);
                }
            };
            h["GetShouldCensor"] = (q, r) => r["censor"] = false;
            h["VerifyCode"] = VerifyCode;
            h["VerifyClassCode"] = VerifyCode;
            h["AddQrCodeAtCheckpoint"] = VerifyCode;
            h["SetCategory"] = (q, r) =>
            {
                JObject c = ById("categories", q.Int("CategoryUID", -1));
                if (c == null || !NeedUser(q, r))
                {
                    Fail(r, "This class could not be found");
                    return;
                }
                q.user["category"] = c["id"];
                dirty.Add("users");
                Policies(r, q.user);
            };
            h["AddTeacherEmail"] = (q, r) =>
            {
                if (UserByName(q["teacherEmail"]) != null)
                {
                    r["teacherExists"] = 1;
                }
                Store("events", q);
            };
            h["SearchForUserAndFollow"] = (q, r) => Follow(q, r, UserByName(q["toFollowUsername"]), true);
            h["FollowUser"] = (q, r) => Follow(q, r, ById("users", q.Int("toFollowId", -1)), true);
            h["UnfollowUser"] = (q, r) => Follow(q, r, ById("users", q.Int("toUnfollowId", -1)), false);
            h["GetFavouriteUsers"] = (q, r) =>
            {
                JArray users = new JArray(q.user == null ? new JObject[0] : Ids(q.user, "following").Select(id => ById("users", (int)id)).Where(u => u != null)
                    .Take(q.Int("limit", 50)).Select(u => new JObject { ["id"] = S(u["id"]), ["username"] = u["username"], ["picture_url"] = string.Empty }));
                r["users"] = users;
            };
            h["AddNotificationForUser"] = (q, r) => Notify(q.Int("user_id"), q["type_of"], q["text"], q["target_id"], q["message"]);
            h["SendNotification"] = (q, r) => Store("events", q);
            h["GetUserNotifications"] = (q, r) =>
            {
                JArray list = new JArray(Rows("notifications").Where(n => (int)n["user"] == Me(q) && !(bool)n["closed"]).OrderByDescending(n => (int)n["id"])
                    .Select(n => new JObject(n.Properties().Where(p => p.Name != "user").Select(p => new JProperty(p.Name, p.Name == "id" ? S(p.Value) : p.Value)))));
                r["notifications"] = list;
            };
            h["NotificationShownToUser"] = (q, r) =>
            {
                JObject n = ById("notifications", q.Int("notification_id"));
                if (n != null && (int)n["user"] == Me(q))
                {
                    n["shown"] = true;
                    dirty.Add("notifications");
                }
            };
            h["CloseInAppNotification"] = (q, r) =>
            {
                JObject n = ById("notifications", q.Int("notification_id"));
                if (n != null && (int)n["user"] == Me(q))
                {
                    n["closed"] = true;
                    dirty.Add("notifications");
                }
            };

            h["SaveDesign"] = SaveDesign;
            Action<Req, JObject> delete = EditDesign("LevelUID", (q, d) => d["deleted"] = true);
            h["DeleteLevel"] = (q, r) =>
            {
                r["LevelUID"] = q["LevelUID"];
                delete(q, r);
            };
            h["ShareDesign"] = EditDesign("LevelUID", (q, d) => d["shared"] = q.Bool("IsShared"));
            h["PreviewDesign"] = PreviewDesign;
            h["GetDesignData"] = GetDesignData;
            h["GetOwnedDesigns"] = (q, r) =>
            {
                if (NeedUser(q, r))
                {
                    q.f["Limit"] = "100000";
                    Designs(r, q, Sort(LiveDesigns().Where(d => (int)d["owner"] == Me(q)), "dates", "desc"));
                }
            };
            h["GetMatchingLevels"] = GetMatchingLevels;
            h["GetClosestDesigns"] = (q, r) =>
            {
                IEnumerable<JObject> list = LiveDesigns().Where(d => (bool)d["shared"] && Matches(d, q["Keywords"]));
                if (q.Bool("FollowedUsers") && q.user != null)
                {
                    list = list.Where(d => Has(q.user, "following", (int)d["owner"]));
                }
                Designs(r, q, Sort(list, "dates", "desc"));
            };
            h["LikeDesign"] = h["UnlikeDesign"] = (q, r) =>
            {
                JObject d = NeedUser(q, r) ? Design(q, r) : null;
                if (d != null)
                {
                    bool like = q["method"] == "LikeDesign";
                    if (like && !Has(d, "likes", Me(q)) && (int)d["owner"] != Me(q))
                    {
                        Notify((int)d["owner"], "like", (string)q.user["username"], (string)d["uid"], string.Empty);
                    }
                    Toggle(d, "likes", Me(q), like);
                    dirty.Add("designs");
                    r["DesignUID"] = d["uid"];
                    r["Likes"] = S(Ids(d, "likes").Count);
                }
            };
            h["FavoriteDesign"] = h["UnfavoriteDesign"] = (q, r) =>
            {
                r["DesignUID"] = q["DesignUID"];
                JObject d = NeedUser(q, r) ? Design(q, r) : null;
                if (d != null)
                {
                    Toggle(d, "favs", Me(q), q["method"] == "FavoriteDesign");
                    dirty.Add("designs");
                }
            };
            h["FollowOrUnfollowDesign"] = (q, r) =>
            {
                JObject d = NeedUser(q, r) ? Design(q, r, "design_id") : null;
                if (d != null)
                {
                    Toggle(d, "followers", Me(q), q.Bool("follow"));
                    dirty.Add("designs");
                }
            };
            h["IncrementViewCount"] = (q, r) =>
            {
                JObject d = Design(q, r);
                if (d != null)
                {
                    d["views"] = (int)d["views"] + 1;
                    dirty.Add("designs");
                }
            };
            h["IncrementStlDownloads"] = SetUser("stlDownloads", q => ((int?)q.user["stlDownloads"] ?? 0) + 1);
            h["AddOrRemoveTags"] = (q, r) =>
            {
                JObject d = NeedUser(q, r) ? Design(q, r) : null;
                if (d != null)
                {
                    SetTags(d, q["Tags"], Me(q), q.Bool("Adding"));
                    dirty.Add("designs");
                    r["DesignUID"] = d["uid"];
                }
            };
            h["UpdateDesignDescription"] = EditDesign("design_id", (q, d) => d["desc"] = q["description"]);
            h["UpdateModelColors"] = h["UpdateTriggerLocation"] = EditDesign("DesignUID", (q, d) =>
            {
                foreach (string k in new[] { "ColorWheels", "ColorBearings", "ColorTrucks", "ColorBushings", "ColorBase", "Latitude", "Longitude" }.Where(q.f.ContainsKey))
                {
                    d[k] = q.Int(k);
                }
            });
            h["PurchaseDesign"] = PurchaseDesign;
            h["ShareOnActivityFeed"] = (q, r) => Store("activity", q);
            h["AddDesignPhoto"] = (q, r) =>
            {
                JObject d = NeedUser(q, r) ? Design(q, r) : null;
                if (d == null || !q.files.ContainsKey("PhotoData"))
                {
                    Fail(r, "The photo could not be saved");
                    return;
                }
                JObject p = Add("photos", new JObject { ["design"] = d["uid"], ["user"] = Me(q), ["accepted"] = false, ["date"] = Now() });
                p["url"] = PutAsset("photos/" + p["id"] + ".png", q.files["PhotoData"]);
                p["thumb"] = q.files.ContainsKey("ThumbnailData") ? PutAsset("photos/thumbs/" + p["id"] + ".png", q.files["ThumbnailData"]) : p["url"];
                r["DesignUID"] = d["uid"];
                r["DesignPhotoUID"] = S(p["id"]);
                r["UserUID"] = S(Me(q));
                r["PhotoUrl"] = p["url"];
                r["ThumbnailUrl"] = p["thumb"];
            };
            h["RemoveDesignPhoto"] = h["AcceptDesignPhoto"] = (q, r) =>
            {
                JObject p = ById("photos", q.Int("DesignPhotoUID", -1));
                JObject d = p != null ? By("designs", "uid", (string)p["design"]) : null;
                if (p == null || d == null || !NeedUser(q, r) || ((int)d["owner"] != Me(q) && (int)p["user"] != Me(q)))
                {
                    Fail(r, "This photo could not be found");
                    return;
                }
                if (q["method"] == "AcceptDesignPhoto")
                {
                    p["accepted"] = true;
                    dirty.Add("photos");
                }
                else
                {
                    Remove("photos", x => x == p);
                }
                r["DesignPhotoUID"] = q["DesignPhotoUID"];
            };
            h["GetMoreDesignPhotos"] = (q, r) =>
            {
                HashSet<string> skip = new HashSet<string>(List(q["PhotosToSkip"]));
                JArray list = new JArray(Rows("photos").Where(p => (string)p["design"] == q["DesignUID"] && ((bool)p["accepted"] || (int)p["user"] == Me(q)) && !skip.Contains(S(p["id"])))
                    .Take(q.Int("Limit", 10)).Select(p => new JObject
                    {
                        ["DesignPhotoUID"] = S(p["id"]), ["UserUID"] = S(p["user"]), ["PhotoUrl"] = p["url"], ["ThumbnailUrl"] = p["thumb"], ["Accepted"] = TF(p["accepted"])
                    }));
                r["DesignUID"] = q["DesignUID"];
                r["photos"] = list;
            };

            h["AddComment"] = AddComment;
            h["GetComments"] = (q, r) => Comments(q, r, c => q.Int("CommentUID") <= 0 || (int)c["id"] < q.Int("CommentUID"));
            h["UpdateComment"] = (q, r) =>
            {
                JObject c = OwnComment(q, r);
                if (c != null)
                {
                    c["text"] = q["updated_text"];
                    r["updated_text"] = c["text"];
                    r["design_id"] = c["design"];
                }
            };
            h["DeleteComment"] = (q, r) =>
            {
                JObject c = OwnComment(q, r);
                if (c != null)
                {
                    Remove("comments", x => x == c);
                    r["design_uid"] = c["design"];
                }
            };
            h["RateComment"] = (q, r) =>
            {
                JObject c = NeedUser(q, r) ? ById("comments", q.Int("CommentUID")) : null;
                r["DesignUID"] = q["DesignUID"];
                r["CommentUID"] = q["CommentUID"];
                if (c != null)
                {
                    JArray rates = Ids(c, "rates");
                    rates.Where(x => (int)x["user"] == Me(q)).ToList().ForEach(x => x.Remove());
                    if (q.Int("MyRate") != 0)
                    {
                        rates.Add(new JObject { ["user"] = Me(q), ["rate"] = q.Int("MyRate") });
                    }
                    dirty.Add("comments");
                }
            };
            h["ReportAbuse"] = h["SendQuestion"] = (q, r) => Store("reports", q);

            h["SubmitDesignToCompetition"] = (q, r) =>
            {
                JObject d = OwnDesign(q, r, "design_id");
                if (d == null)
                {
                    return;
                }
                Remove("entries", e => (string)e["design"] == q["id_to_replace"] || (string)e["design"] == (string)d["uid"]);
                Add("entries", new JObject
                {
                    ["competition"] = q.Int("competition_id"), ["design"] = d["uid"], ["user"] = Me(q), ["description"] = q["description"],
                    ["age_group"] = q["age_group"], ["finalized"] = !q.f.ContainsKey("not_finalized"), ["status"] = "entered", ["date"] = Now()
                });
                r["design_id"] = d["uid"];
            };
            h["FetchCompetitionEntryDescription"] = (q, r) =>
            {
                JObject e = Rows("entries").FirstOrDefault(x => (string)x["design"] == q["design_id"] && (int)x["competition"] == q.Int("competition_id"));
                r["description"] = (string)e?["description"] ?? string.Empty;
                r["age_group"] = (string)e?["age_group"] ?? string.Empty;
            };
            h["GetDesignCompetitionStatus"] = (q, r) =>
            {
                JObject e = Rows("entries").FirstOrDefault(x => (string)x["design"] == q["design_id"]);
                r["design_id"] = q["design_id"];
                r["competition_id"] = e != null ? S(e["competition"]) : "-1";
                r["status"] = (string)e?["status"] ?? string.Empty;
            };
            h["GetCompetitionEntries"] = (q, r) =>
            {
                q.f["Limit"] = S(q.Int("num_to_return", 20));
                HashSet<string> ids = new HashSet<string>(Rows("entries").Where(e => (int)e["competition"] == q.Int("competition_id")).Select(e => (string)e["design"]));
                Designs(r, q, Sort(LiveDesigns().Where(d => ids.Contains((string)d["uid"])), "hot", "desc"));
            };

            h["AddUserChallenge"] = (q, r) =>
            {
                if (!NeedUser(q, r))
                {
                    return;
                }
                JObject c = Add("challenges", new JObject
                {
                    ["author"] = Me(q), ["title"] = q["title"], ["description"] = q["description"], ["module"] = q.Int("module"), ["template"] = q["templateDesignUID"],
                    ["type"] = q.Int("challengeType"), ["bestTimeMs"] = q.Int("bestTimeMs", -1), ["lang"] = q["language"], ["created"] = Now()
                });
                r["challengeId"] = S(c["id"]);
                r["challengeType"] = S(c["type"]);
                r["templateUid"] = c["template"];
            };
            h["GetCustomChallenge"] = (q, r) =>
            {
                JObject c = ById("challenges", q.Int("challengeId"));
                if (c == null)
                {
                    Fail(r, "This challenge could not be found");
                    return;
                }
                Challenges(r, "challenge", new[] { c }, q);
            };
            h["SearchCustomChallenges"] = (q, r) =>
            {
                int type = q.Int("challengeType");
                IEnumerable<JObject> list = Rows("challenges").Where(c => (int)c["type"] == type && Matches(By("designs", "uid", (string)c["template"]) ?? new JObject { ["title"] = c["title"], ["owner"] = c["author"] }, q["keywords"]));
                if (q.Int("authorId", -1) >= 0)
                {
                    list = list.Where(c => (int)c["author"] == q.Int("authorId"));
                }
                if (q.f.ContainsKey("liked"))
                {
                    list = list.Where(c => Ids(c, "ratings").Any(x => (int)x["user"] == Me(q) && (int)x["stars"] >= 4));
                }
                list = q["sort"] == "hot" || q["sort"] == "likes" ? list.OrderByDescending(c => Ids(c, "ratings").Sum(x => (int)x["stars"])) : list.OrderByDescending(c => (int)c["id"]);
                r["offset"] = q.Int("offset");
                r["challengeType"] = S(type);
                Challenges(r, "challenges", list.Skip(q.Int("offset")).Take(q.Int("limit", 20)), q);
            };
            h["RateChallenge"] = (q, r) =>
            {
                JObject c = NeedUser(q, r) ? ById("challenges", q.Int("challengeId")) : null;
                if (c != null)
                {
                    JArray a = Ids(c, "ratings");
                    a.Where(x => (int)x["user"] == Me(q)).ToList().ForEach(x => x.Remove());
                    a.Add(new JObject { ["user"] = Me(q), ["stars"] = q.Int("stars") });
                    dirty.Add("challenges");
                }
            };
            h["SendChallengeToUser"] = (q, r) =>
            {
                if (NeedUser(q, r))
                {
                    Notify(q.Int("recipientId"), "challenge", (string)q.user["username"], q["challengeId"], string.Empty);
                }
            };
            h["UpdateUserChallenge"] = (q, r) =>
            {
                if (NeedUser(q, r))
                {
                    JObject uc = UserChallenge(q, q["designId"]);
                    if (q.f.ContainsKey("bestTimeMs"))
                    {
                        uc["bestTimeMs"] = q.Int("bestTimeMs");
                    }
                    JObject d = By("designs", "uid", q["designId"]);
                    if (d != null && (int)d["owner"] == Me(q))
                    {
                        d["challengeId"] = q.Int("challengeId");
                        d["challengeType"] = (int?)ById("challenges", q.Int("challengeId"))?["type"] ?? 0;
                        dirty.Add("designs");
                    }
                }
            };
            h["SyncUserChallenge"] = (q, r) =>
            {
                if (NeedUser(q, r))
                {
                    JObject uc = UserChallenge(q, q["designUid"]);
                    uc["assessmentResult"] = q["assessmentResult"];
                    uc["assessmentComment"] = q["assessmentComment"];
                    r["challengeId"] = S(uc["challenge"]);
                    r["designUid"] = uc["design"];
                }
            };
            h["GetUserChallengeInfo"] = (q, r) =>
            {
                r["challengeType"] = q["challengeType"];
                JArray list = new JArray(Rows("userChallenges").Where(x => (int)x["user"] == Me(q)).Select(x => new JObject
                {
                    ["challenges_id"] = S(x["challenge"]), ["design_uid"] = x["design"], ["status"] = x["status"], ["created_at"] = x["created"], ["updated_at"] = x["updated"]
                }));
                r["userChallenges"] = list;
            };
            h["GetUserChallenges"] = (q, r) =>
            {
                int per = q.Int("perPage", 20);
                int page = q.Int("page", 1);
                r["page"] = page;
                r["challenge_type"] = q["challengeType"];
                Challenges(r, "challenges", Rows("challenges").Where(c => (int)c["type"] == q.Int("challengeType")).Skip(per * (page - 1)).Take(per), q);
            };
            h["GetDailyChallengesToSave"] = (q, r) =>
            {
                JArray list = new JArray(Rows("challenges").Where(c => (bool?)c["daily"] == true).Select(c => ChallengeRow(c, q)));
                r["challenges"] = list;
            };

            h["AddMesh"] = (q, r) =>
            {
                if (!NeedUser(q, r))
                {
                    return;
                }
                JObject m = By("meshes", "uid", q["MeshUID"]);
                if (m != null && (int)m["owner"] != Me(q))
                {
                    Fail(r, "This shape belongs to another user");
                    return;
                }
                string name = q["DisplayName"];
                if (q.Bool("EnsureUniqueName"))
                {
                    for (int i = 2; Rows("meshes").Any(x => x != m && (int)x["owner"] == Me(q) && (string)x["name"] == name); i++)
                    {
                        name = q["DisplayName"] + " " + i;
                    }
                }
                if (m == null)
                {
                    m = Add("meshes", new JObject { ["uid"] = q["MeshUID"], ["owner"] = Me(q), ["uses"] = 0, ["lang"] = q.user["language"] }, false);
                }
                m["name"] = name;
                m["desc"] = q["Description"];
                m["cost"] = q.Int("cost");
                m["public"] = q.Bool("IsPublic");
                m["type"] = q.Int("MeshType");
                m["modified"] = Now();
                m["category"] = q.Int("MeshType") == 3 ? "_mine" : q.Bool("IsImportedMesh") ? "_imported" : "_drawn";
                SetTags(m, q["Tags"], Me(q), true, true);
                PutAsset("meshes/" + m["uid"] + ".msh", Convert.FromBase64String(q["Data"]));
                foreach (KeyValuePair<string, string> f in new Dictionary<string, string> { { "ImageData", ".jpg" }, { "LargeImageData", "_lrg.jpg" } }.Where(f => q.files.ContainsKey(f.Key)))
                {
                    PutAsset("meshes/" + m["uid"] + f.Value, q.files[f.Key]);
                }
                foreach (string drawer in new[] { "IsInDrawer", "IsInToyDesignerDrawer", "IsInVoxelDrawer" }.Where(q.Bool))
                {
                    q.f["IsVoxel"] = drawer == "IsInVoxelDrawer" ? "1" : "0";
                    q.f["IsToyDesigner"] = drawer == "IsInToyDesignerDrawer" ? "1" : "0";
                    Drawer(q, true);
                }
                dirty.Add("meshes");
                r["MeshUID"] = m["uid"];
                r["DisplayName"] = name;
            };
            h["EditMesh"] = (q, r) =>
            {
                JObject m = OwnMesh(q, r, By("meshes", "uid", q["MeshUID"]));
                if (m == null)
                {
                    return;
                }
                m["name"] = q["DisplayName"];
                m["source"] = q["source_link"];
                m["modified"] = Now();
                SetTags(m, q["Tags"], Me(q), true, true);
                if (q.f.ContainsKey("cost"))
                {
                    m["cost"] = q.Int("cost");
                }
                if (q.f.ContainsKey("description"))
                {
                    m["desc"] = q["description"];
                }
                if (q.f.ContainsKey("Data"))
                {
                    PutAsset("meshes/" + m["uid"] + ".msh", Convert.FromBase64String(q["Data"]));
                }
            };
            h["UpdateMeshInfo"] = (q, r) =>
            {
                JObject m = OwnMesh(q, r, By("meshes", "uid", q["meshId"]));
                if (m != null)
                {
                    m["name"] = q["title"];
                    m["desc"] = q["description"];
                    m["modified"] = Now();
                }
            };
            h["EditMeshIcons"] = h["SetMeshPicture"] = (q, r) =>
            {
                JObject m = OwnMesh(q, r, By("meshes", "uid", q.f.ContainsKey("mesh_id") ? q["mesh_id"] : q["MeshUID"]));
                if (m == null)
                {
                    return;
                }
                foreach (KeyValuePair<string, byte[]> f in q.files)
                {
                    PutAsset("meshes/" + m["uid"] + (f.Key.ToLowerInvariant().StartsWith("large") ? "_lrg.jpg" : ".jpg"), f.Value);
                }
                if (q.f.ContainsKey("mesh_data"))
                {
                    PutAsset("meshes/" + m["uid"] + ".msh", Convert.FromBase64String(q["mesh_data"]));
                }
                m["modified"] = Now();
            };
            h["DeleteMeshByName"] = (q, r) =>
            {
                JObject m = OwnMesh(q, r, Rows("meshes").FirstOrDefault(x => (int)x["owner"] == Me(q) && (string)x["name"] == q["DisplayName"]));
                if (m != null)
                {
                    Remove("meshes", x => x == m);
                }
            };
            h["DeleteMeshIfNotUsed"] = (q, r) =>
            {
                r["MeshUID"] = q["MeshUID"];
                if (LiveDesigns().Any(d => List((string)d["meshes"] ?? string.Empty).Contains(q["MeshUID"])))
                {
                    Fail(r, "This shape is used in a design");
                    return;
                }
                Remove("meshes", x => (string)x["uid"] == q["MeshUID"] && (q.user == null || (int)x["owner"] == Me(q)));
            };
            h["AddOrRemoveMeshTags"] = (q, r) =>
            {
                JObject m = NeedUser(q, r) ? By("meshes", "uid", q["MeshUID"]) : null;
                if (m != null)
                {
                    SetTags(m, q["Tags"], Me(q), q.Bool("adding"));
                    dirty.Add("meshes");
                    r["MeshUID"] = m["uid"];
                }
            };
            h["RemoveMeshTagByUser"] = (q, r) =>
            {
                foreach (JObject m in Rows("meshes"))
                {
                    SetTags(m, q["tagText"], Me(q), false);
                }
                dirty.Add("meshes");
            };
            h["AddMeshToDrawer"] = (q, r) => Drawer(q, true);
            h["RemoveMeshFromDrawer"] = (q, r) => Drawer(q, false);
            h["MakeMeshesPublic"] = (q, r) =>
            {
                foreach (JObject m in Rows("meshes").Where(m => List(q["MeshIDs"]).Contains((string)m["uid"]) && (int)m["owner"] == Me(q)))
                {
                    m["public"] = true;
                }
                dirty.Add("meshes");
                r["MeshIDs"] = q["MeshIDs"];
            };
            h["IncrementMeshUseCount"] = (q, r) =>
            {
                JObject m = By("meshes", "uid", q["MeshUID"]);
                if (m != null)
                {
                    m["uses"] = (int)m["uses"] + 1;
                    dirty.Add("meshes");
                }
            };
            h["GetMeshData"] = (q, r) =>
            {
                JObject m = By("meshes", "uid", q["MeshUID"]);
                string file = m != null ? FindAsset("meshes/" + m["uid"] + ".msh") : null;
                if (file == null)
                {
                    Fail(r, "This shape could not be found");
                    return;
                }
                r.Merge(MeshRow(m, q));
                r["encode"] = Convert.ToBase64String(File.ReadAllBytes(file));
            };
            h["GetMissingMeshes"] = (q, r) =>
            {
                r["DesignUID"] = q["DesignUID"];
                r["meshes"] = Meshes(Rows("meshes").Where(m => List(q["MeshIDs"]).Contains((string)m["uid"])), q);
            };
            h["GetBasicMeshInfo"] = (q, r) => r["meshes"] = Meshes(Rows("meshes").Where(m => List(q["meshIds"]).Contains((string)m["uid"])), q);
            h["GetMeshInfoOnLogin"] = (q, r) =>
            {
                List<JObject> mine = Rows("meshes").Where(m => (int)m["owner"] == Me(q)).Union(MyDrawer(q, false)).Union(MyDrawer(q, true)).ToList();
                r["meshes"] = Meshes(mine, q);
                r["OwnedMeshesHash"] = Md5(string.Join(",", mine.Where(m => (int)m["owner"] == Me(q)).Select(m => (string)m["uid"]).OrderBy(x => x)));
            };
            h["GetMeshInfoForCategory"] = h["GetMeshInfoForHeroCategory"] = (q, r) => MeshInfo(q, r, false);
            h["GetMeshInfoForVoxelCategory"] = (q, r) => MeshInfo(q, r, true);
            h["GetMatchingMeshes"] = (q, r) =>
            {
                string words = q["Keywords"].ToLowerInvariant();
                IEnumerable<JObject> list = Rows("meshes").Where(m => (q.Bool("Owned") ? (int)m["owner"] == Me(q) : (bool)m["public"] || (int)m["owner"] == Me(q))
                    && (q.Int("Type", -1) < 0 || (int)m["type"] == q.Int("Type"))
                    && List(words).All(w => (m["name"] + " " + m["desc"] + " " + string.Join(" ", Ids(m, "tags").Select(t => t["text"]))).ToLowerInvariant().Contains(w)));
                JArray meshes = Meshes(list.OrderByDescending(m => (int)m["uses"]).Skip(q.Int("Offset")).Take(q.Int("Limit", 50)), q);
                r["searchTerms"] = q["Keywords"];
                r["meshes"] = meshes;
            };
            h["GetMeshTopDesignsAndRelated"] = (q, r) =>
            {
                string id = q["meshId"];
                if (q.f.ContainsKey("meshId"))
                {
                    r["targetMeshId"] = id;
                }
                else if (q.f.ContainsKey("packId"))
                {
                    r["targetPackId"] = q["packId"];
                }
                else
                {
                    r["targetInternalCategory"] = q["internalCategory"];
                }
                JArray top = new JArray(Sort(LiveDesigns().Where(d => (bool)d["shared"] && id != string.Empty && List((string)d["meshes"] ?? string.Empty).Contains(id)), "hot", "desc").Take(4).Select(d => Row(d, q)));
                r["topDesigns"] = top;
                JObject m = By("meshes", "uid", id);
                JArray related = Meshes(Rows("meshes").Where(x => m != null && x != m && (bool)x["public"] && Ids(x, "tags").Any(t => Ids(m, "tags").Any(u => (string)u["text"] == (string)t["text"]))).Take(4), q);
                r["relatedMeshes"] = new JObject { ["meshes"] = related };
            };
            h["GetShapePacks"] = (q, r) =>
            {
                JArray packs = new JArray(Rows("packs").Where(p => ((int?)p["type"] ?? 0) == q.Int("pack_type")).Select(p =>
                {
                    JObject row = (JObject)p.DeepClone();
                    row["id"] = S(p["id"]);
                    JArray meshes = Meshes(Rows("meshes").Where(m => Ids(p, "meshes").Any(x => (string)x == (string)m["uid"])), q);
                    row["meshes"] = new JObject { ["meshes"] = meshes };
                    return row;
                }));
                r["shapePacks"] = packs;
            };
            h["GetMeshForLuckyDip"] = (q, r) =>
            {
                List<JObject> list = Rows("meshes").Where(m => (bool)m["public"] && (int)m["owner"] != Me(q) && !Rows("unlocks").Any(x => (int)x["user"] == Me(q) && (string)x["mesh"] == (string)m["uid"])
                    && (q["forcedMeshId"] == string.Empty || (string)m["uid"] == q["forcedMeshId"])).ToList();
                if (list.Count == 0 || !NeedUser(q, r))
                {
                    Fail(r, "No shapes left to unlock");
                    r["noUnlocksLeft"] = 1;
                    return;
                }
                JObject pick = list[new Random().Next(list.Count)];
                UnlockMeshes(q, r, new[] { (string)pick["uid"] });
                r["meshes"] = Meshes(new[] { pick }, q);
                r["rarity"] = "common";
                if (list.Count == 1)
                {
                    r["noUnlocksLeft"] = 1;
                }
            };
            h["UnlockShapes"] = (q, r) =>
            {
                if (!NeedUser(q, r))
                {
                    return;
                }
                if ((int)q.user["tokens"] < q.Int("cost"))
                {
                    Fail(r, "You don't have enough tokens");
                    return;
                }
                q.user["tokens"] = (int)q.user["tokens"] - q.Int("cost");
                dirty.Add("users");
                UnlockMeshes(q, r, List(q["meshIds"]));
                r["tokens"] = S(q.user["tokens"]);
            };
            h["GetLockedStatusForHeroMeshes"] = (q, r) =>
            {
                JArray list = new JArray(Rows("unlocks").Where(x => (int)x["user"] == Me(q)).Select(x => new JObject { ["mesh_uid"] = x["mesh"], ["created_at"] = x["created_at"] }));
                r["unlockedHeroMeshes"] = list;
            };
            h["GetInitialHeroMeshUids"] = (q, r) =>
            {
                JArray list = new JArray(Rows("meshes").Where(m => (int)m["type"] >= 100 && (int)m["cost"] == 0).Select(m => new JObject { ["uid"] = m["uid"] }));
                r["uids"] = list;
            };
            h["GetMeshesToSync"] = (q, r) =>
            {
                string[] missing = List(q["MeshIDs"]).Where(id => By("meshes", "uid", id) == null).ToArray();
                if (missing.Length > 0)
                {
                    r["MissingMeshesOnServer"] = new JArray(missing);
                }
            };
            h["SetMeshProcessed"] = (q, r) => SetDesignFiles(q, r, q["MessageID"]);
            h["SetDesignImage"] = h["SetDesignSTL"] = h["SetDesignBabylon"] = h["SetDesignMovie"] = h["SendExportedDesign"] = h["SendSlicedDesign"] = (q, r) =>
                SetDesignFiles(q, r, q.f.ContainsKey("DesignUID") ? q["DesignUID"] : q.names.Values.FirstOrDefault() ?? q["MessageID"]);
            return h;
        }
    }
}
