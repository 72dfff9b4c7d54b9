/*
 * Builds a tree of numeric ids from records that carry a parent id, then reports which ids lie
 * below a given node. A root node first collects every record as a direct child in one flat
 * dictionary and marks itself as needing a build. Build then links each node under its parent, and
 * the key queries throw until Build has run after the latest change.
 */
using System;
using System.Collections.Generic;
using GARDELIANeedStuff;
using GARDELIANeedStuff.Models;

namespace ValnoVo.AdmissionTools.Entities
{
    public class UserTreeNode
    {
        private int parentId;
        public int Id { get; set; }
        public UserTreeNode Parent { get; set; }
        /// <summary>
        /// On the root this holds every added node, keyed by id; on other nodes it holds only the
        /// direct children linked by Build.
        /// </summary>
        private Dictionary<int, UserTreeNode> Children { get; set; } = new Dictionary<int, UserTreeNode>();
        private bool _isRoot = false;
        private bool _pendingBuild = false; //Ожидать построения

        public UserTreeNode(bool isRoot)
        {
            _isRoot = isRoot;
            _pendingBuild = true;
        }

        public UserTreeNode(int id, int parentId)
        {
            Id = id;
            this.parentId = parentId;
        }

        public void AddChildren(List<FieldsBel> bels)
        {
            foreach (FieldsBel bel in bels)
            {
                // A parent id that is missing or not an integer becomes 0, which Build treats as
                // no parent. A repeated record id makes the dictionary Add throw.
                int.TryParse(bel.parent_id, out int parentId);
                UserTreeNode child = new UserTreeNode(bel.id, parentId);

                addChild(child);
            }

            _childrenUpdated();
        }

        public void Build()
        {
            foreach (KeyValuePair<int, UserTreeNode> child in Children)
            {
                // The Parent check stops a second Build from adding a node to its parent again.
                if (child.Value.Parent == null && child.Value.parentId != 0 && Children.TryGetValue(child.Value.parentId, out UserTreeNode parent))
                {
                    child.Value.Parent = parent;
                    parent.addChild(child.Value);
                }
            }

            _pendingBuild = false;
        }

        public HashSet<int> GetAllChildrenKeys(int fromChildKey = 0)
        {
            if (_pendingBuild) throw new Exception("GetAllChildrenKeys: Root must be built after change.");

            HashSet<int> ids = new HashSet<int>();

            // On the root, Children holds every node, so any id can be looked up; the result is
            // that node's descendants, not including the node itself. With nodes 1, 2 and 3, where
            // 2 and 3 have parent 1, key 1 gives {2, 3} and key 0 gives {1, 2, 3}.
            if (fromChildKey != 0)
            {
                if(Children.TryGetValue(fromChildKey, out UserTreeNode child))
                {
                    return child.GetAllChildrenKeys(0);
                }
                else
                {
                    return new HashSet<int>();
                }
            }
            
            Dictionary<int, UserTreeNode> children = GetAllChildren();

            foreach (int key in children.Keys)
            {
                ids.Add(key);
            }

            return ids;
        }

        private void addChild(UserTreeNode child)
        {
            Children.Add(child.Id, child);
            _childrenUpdated();
        }

        private Dictionary<int, UserTreeNode> GetAllChildren(Dictionary<int, UserTreeNode> children = null)
        {
            if (_pendingBuild) throw new Exception("GetAllChildren: Root must be built after change.");
            if (children == null) children = new Dictionary<int, UserTreeNode>();

            foreach(KeyValuePair<int, UserTreeNode> child in Children)
            {
                // Seen from the root, each node is reached both at the top level and again under
                // its parent, so the duplicate-key exception from Add is swallowed here.
                try
                {
                    children.Add(child.Key, child.Value);
                } catch { }
                child.Value.GetAllChildren(children);
            }
            return children;
        }

        private void _childrenUpdated()
        {
            // Only a root tracks pending builds; other nodes keep the flag false, so the recursive
            // queries into them never throw.
            if (_isRoot)
                _pendingBuild = true;
        }
    }
}
