/*
 * Links one client to a second client with a kinship type, a creation time and a remark. Every
 * property goes through Prism's SetProperty, which raises PropertyChanged only when the new value
 * differs from the stored one.
 */
using Prism.Mvvm;
using System;
using DalvoNo.Core.Abstractions;

namespace DalvoNo.Models
{
    public class ClientRelationSet : BindableBase, IPKable<int>
    {
        private int id;
        private int clientSetId;
        private ClientSet clientSet;
        /// <summary>
        /// Id of the second client of the pair; ClientLieSet is its navigation, just as ClientSet
        /// pairs with ClientSetId.
        /// </summary>
        private int clientLieSetId;
        private ClientSet clientLieSet;
        private LienParente lienParente;
        /// <summary>
        /// Set to the local time when the object is constructed, so a relation created in code
        /// carries that moment unless it is overwritten.
        /// </summary>
        private DateTime dateCreation = DateTime.Now;
        private string observation;

        public int Id
        {
            get => id;
            set => SetProperty(ref id, value);
        }

        public int ClientSetId
        {
            get => clientSetId;
            set => SetProperty(ref clientSetId, value);
        }

        public ClientSet ClientSet
        {
            get => clientSet;
            set => SetProperty(ref clientSet, value);
        }

        public int ClientLieSetId
        {
            get => clientLieSetId;
            set => SetProperty(ref clientLieSetId, value);
        }

        public ClientSet ClientLieSet
        {
            get => clientLieSet;
            set => SetProperty(ref clientLieSet, value);
        }

        public LienParente LienParente
        {
            get => lienParente;
            set => SetProperty(ref lienParente, value);
        }

        public DateTime DateCreation
        {
            get => dateCreation;
            set => SetProperty(ref dateCreation, value);
        }

        public string Observation
        {
            get => observation;
            set => SetProperty(ref observation, value);
        }
    }
}
