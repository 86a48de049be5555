using System;

namespace SolbeZo.Abstractions
{
    /// <summary>
    /// A stored device row of the user.
    /// </summary>
    public interface IAlbetixDevice : ITableData, IWithName, IWithUserId, IWithAuthorization
    {
    }

    public interface IAlbetixDevice<M> : IAlbetixDevice, IWithModel<M> where M : Enum
    {
    }

    /// <summary>
    /// A stored device made of several devices of type TNode.
    /// </summary>
    public interface IAlbetixGroupDevice<M, TNode> : IAlbetixDevice<M> where M : Enum
    {
    }
}
