/*
 * Captures a board's article list from a menu, together with its request and response times. The
 * entries are copied into an array only when the menu has a response; otherwise ArticleCollection
 * is null.
 */
using System;
using System.Linq;

namespace Ixrodor
{
    public class BoardSnapshot : Snapshot
    {
        public readonly ArticleMenu Menu;

        readonly ArticleInfo[] list;

        public BoardSnapshot(ArticleMenu menu)
        {
            this.Menu = menu;

            if (menu.HasResponse)
            {
                this.list = menu.ToArray();
            }
        }

        public ArticleInfo[] ArticleCollection { get { return list; } }

        public DateTime RequestLocalTime { get { return Menu.RequestLocalTime; } }
        public DateTime RespondLocalTime { get { return Menu.RespondLocalTime; } }
        public DateTime? RespondServerTime { get { return Menu.RespondServerTime; } }
    }
}
