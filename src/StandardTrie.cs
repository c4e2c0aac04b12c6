/*
 * Builds a tree of TreeViewModel nodes from underscore-separated paths, with common prefixes
 * sharing nodes. Insert walks down from the root, reusing or creating each segment; e.g. "A_B_C"
 * creates A and B with new GUID ids and empty prompts, while C gets the given id and prompt. A
 * last node that already exists keeps its old id and prompt.
 */
using System;
using System.Linq;

namespace RaltaBex
{
    public class StandardTrie
    {
        TreeViewModel root = new TreeViewModel();

        public StandardTrie()
        {
        }

        public void Insert(string sID, string node, string sPrompt)
        {
            var current = root;
            string[] nodes = node.Split('_');
            for (int i = 0; i < nodes.Length; i++)
            {
                // An empty segment, e.g. from "A__B" or a trailing underscore, ends the insert at
                // that point.
                if (string.IsNullOrEmpty(nodes[i]))
                {
                    break;
                }
                if (current.Children.Where(p => p.Name == nodes[i]).Count() == 0)
                {
                    if (i == nodes.Length - 1) //The last node.
                        current.Children.Insert(current.Children.Count(), new TreeViewModel { Id = sID, Name = nodes[i], Parent = current, Prompt = sPrompt });
                    else
                        current.Children.Insert(current.Children.Count(), new TreeViewModel { Id = Guid.NewGuid().ToString(), Name = nodes[i], Parent = current, Prompt = "" });
                }
                current = current.Children.Where(p => p.Name == nodes[i]).FirstOrDefault();
            }
        }

        public TreeViewModel GetRoot()
        {
            return root;
        }
    }
}
