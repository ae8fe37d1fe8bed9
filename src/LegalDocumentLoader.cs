/*
 * Fetches legal documents through the PopsApi wrapper in two stages. LoadDocumentList gets the
 * list of available entries, and LoadDocuments fetches the text of chosen entries in the current
 * locale language and caches it by entry. Both start asynchronous requests and yield null until
 * each IAsyncResult completes. They then call the matching End method, logging any exception
 * instead of rethrowing it. Callers poll isDone, enumerate documentEntries, and read cached text
 * with TryGetLoadedDocument.
 */
using ColossalFramework.Globalization;
using PopsApi;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using ColossalFramework;

internal class LegalDocumentLoader
{
        /// <summary>
        /// Cache of fetched documents; an entry is added only after its End call succeeds, so a
        /// missing key means not yet loaded or failed.
        /// </summary>
        private Dictionary<PopsApiWrapper.LegalDocumentListEntry, PopsApiWrapper.LegalDocument> m_Documents;
        private ICollection<PopsApiWrapper.LegalDocumentListEntry> m_DocumentEntries;
        private PopsApiWrapper m_SDK;
        private bool m_ListStarted;
        private bool m_ListDone;
        public LegalDocumentLoader(PopsApiWrapper SDK)
        {
            // Without a wrapper nothing can be fetched, so the list is marked started and done
            // with no entries; LoadDocumentList then does nothing and isDone is true at once.
            if (SDK != null)
            {
                this.m_SDK = SDK;
                this.m_Documents = new Dictionary<PopsApiWrapper.LegalDocumentListEntry, PopsApiWrapper.LegalDocument>();
            }
            else
            {
                this.m_ListStarted = true;
                this.m_ListDone = true;
                this.m_DocumentEntries = new List<PopsApiWrapper.LegalDocumentListEntry>();
                this.m_Documents = new Dictionary<PopsApiWrapper.LegalDocumentListEntry, PopsApiWrapper.LegalDocument>();
            }
        }
        public IEnumerable<PopsApiWrapper.LegalDocumentListEntry> documentEntries
        {
            get
            {
                foreach (PopsApiWrapper.LegalDocumentListEntry entry in this.m_DocumentEntries)
                {
                    yield return entry;
                }
            }
        }
        public bool TryGetLoadedDocument(PopsApiWrapper.LegalDocumentListEntry entry, out PopsApiWrapper.LegalDocument document)
        {
            return this.m_Documents.TryGetValue(entry, out document);
        }
        public IEnumerator LoadDocumentList()
        {
            // A second call returns straight away, even while the first is still waiting; isDone
            // stays false until the first one finishes.
            if (!this.m_ListStarted)
            {
                this.m_ListStarted = true;
                IAsyncResult result = this.m_SDK.BeginLegalGetDocumentsList();
                while (!result.IsCompleted)
                {
                    yield return null;
                }
                try
                {
                    this.m_DocumentEntries = this.m_SDK.EndLegalGetDocumentsList(result);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    // On failure the list becomes empty rather than staying unset, and isDone
                    // still turns true so waiting callers are released.
                    this.m_DocumentEntries = new List<PopsApiWrapper.LegalDocumentListEntry>();
                }
                this.m_ListDone = true;
            }
        }
        public IEnumerator LoadDocuments(params PopsApiWrapper.LegalDocumentListEntry[] entries)
        {
            string language = LocaleManager.instance.language;
            // Keyed by entry, so an entry passed twice starts one request and an already cached
            // entry starts none; with nothing to fetch, AllDone is true at once and no frame is
            // yielded.
            Dictionary<PopsApiWrapper.LegalDocumentListEntry, IAsyncResult> handles = new Dictionary<PopsApiWrapper.LegalDocumentListEntry, IAsyncResult>();
            foreach (PopsApiWrapper.LegalDocumentListEntry entry in entries)
            {
                if (!this.m_Documents.ContainsKey(entry))
                {
                    handles[entry] = this.m_SDK.BeginLegalGetDocument(entry.Type, entry.Title, language);
                }
            }
            while (!this.AllDone(handles.Values))
            {
                yield return null;
            }
            foreach (KeyValuePair<PopsApiWrapper.LegalDocumentListEntry, IAsyncResult> handle in handles)
            {
                try
                {
                    PopsApiWrapper.LegalDocument document = this.m_SDK.EndLegalGetDocument(handle.Value);
                    this.m_Documents[handle.Key] = document;
                }
                catch (Exception e)
                {
                    // A failed document stays out of the cache, so a later LoadDocuments call for
                    // the same entry requests it again.
                    Debug.LogException(e);
                }
            }
        }
        private bool AllDone(IEnumerable<IAsyncResult> results)
        {
            foreach (IAsyncResult result in results)
            {
                if (!result.IsCompleted)
                {
                    return false;
                }
            }
            return true;
        }

        public bool isDone
        {
            get
            {
                return this.m_ListDone;
            }
        }
    }
