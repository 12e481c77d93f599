// Stand-in for the CyreTro.Git library: blobs and trees of a repository's HEAD, and its clone and
// fetch, handed on to LibGit2Sharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyreTro.Git
{
    public interface IBlob
    {
        string Id { get; }
        byte[] Contents { get; }
    }

    public interface ITree
    {
        IEnumerable<ITreeEntry> Items { get; }
    }

    public interface ITreeEntry
    {
        string Name { get; }
        /// <summary>
        /// An IBlob or an ITree.
        /// </summary>
        object Item { get; }
    }

    /// <summary>
    /// A local clone of a remote repository; Head is the tree of the remote's branch as last
    /// fetched.
    /// </summary>
    public class Repository : IDisposable
    {
        private LibGit2Sharp.Repository iRepository;

        /// <summary>
        /// Opens the clone at aPath, cloning aUri there first when there is none.
        /// </summary>
        public Repository(string aUri, string aPath)
        {
            if (!LibGit2Sharp.Repository.IsValid(aPath))
            {
                if (Directory.Exists(aPath))
                {
                    Directory.Delete(aPath, true);
                }
                LibGit2Sharp.Repository.Clone(aUri, aPath, new LibGit2Sharp.CloneOptions { IsBare = true });
            }
            iRepository = new LibGit2Sharp.Repository(aPath);
            iRepository.Network.Remotes.Update("origin", r => r.Url = aUri);
        }

        public void Fetch()
        {
            LibGit2Sharp.Remote lRemote = iRepository.Network.Remotes["origin"];
            LibGit2Sharp.Commands.Fetch(iRepository, lRemote.Name, lRemote.FetchRefSpecs.Select(r => r.Specification), null, null);
        }

        private LibGit2Sharp.Commit Tip
        {
            get
            {
                LibGit2Sharp.Branch lBranch = iRepository.Branches["origin/" + iRepository.Head.FriendlyName];
                return lBranch != null ? lBranch.Tip : iRepository.Head.Tip;
            }
        }

        /// <summary>
        /// The id of the commit whose tree Head gives.
        /// </summary>
        public string HeadId
        {
            get
            {
                return Tip.Sha;
            }
        }

        public ITree Head
        {
            get
            {
                return new Tree(Tip.Tree);
            }
        }

        public void Dispose()
        {
            iRepository.Dispose();
        }
    }

    class Tree : ITree
    {
        private LibGit2Sharp.Tree iTree;

        public Tree(LibGit2Sharp.Tree aTree)
        {
            iTree = aTree;
        }

        public IEnumerable<ITreeEntry> Items
        {
            get
            {
                return iTree.Select(e => (ITreeEntry)new TreeEntry(e)).ToList();
            }
        }
    }

    class TreeEntry : ITreeEntry
    {
        private LibGit2Sharp.TreeEntry iEntry;

        public TreeEntry(LibGit2Sharp.TreeEntry aEntry)
        {
            iEntry = aEntry;
        }

        public string Name
        {
            get
            {
                return iEntry.Name;
            }
        }

        public object Item
        {
            get
            {
                LibGit2Sharp.Blob lBlob = iEntry.Target as LibGit2Sharp.Blob;
                if (lBlob != null)
                {
                    return new Blob(lBlob);
                }
                LibGit2Sharp.Tree lTree = iEntry.Target as LibGit2Sharp.Tree;
                if (lTree != null)
                {
                    return new Tree(lTree);
                }
                return null;
            }
        }
    }

    class Blob : IBlob
    {
        private string iId;
        private byte[] iContents;

        public Blob(LibGit2Sharp.Blob aBlob)
        {
            iId = aBlob.Id.Sha;
            using (MemoryStream lStream = new MemoryStream())
            {
                aBlob.GetContentStream().CopyTo(lStream);
                iContents = lStream.ToArray();
            }
        }

        public string Id
        {
            get
            {
                return iId;
            }
        }

        public byte[] Contents
        {
            get
            {
                return iContents;
            }
        }
    }
}
