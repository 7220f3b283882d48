/*
 * A list of update items that hands out an UpdateItemVersionEnumerator over itself for a from-to
 * version range.
 */
namespace Plugin.ScriptEngine.Utilities
{
    using System;
    using System.Collections.Generic;
    using Plugin.ScriptEngine.Interfaces;
    using ScriptEngineInterface;

    public class UpdateItemList : List<IUpdateItem>
    {
        public IEnumerable<IUpdateItem> GetUpdateItems(Version from, Version to)
        {

            return new UpdateItemVersionEnumerator(this,from,to);
        }
    }
}
