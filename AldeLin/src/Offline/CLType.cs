/*
 * Lists change log entry kinds numbered from 1: Creation is 1 and OnClose is 8.
 */
using AldeLin.Model;

namespace AldeLin.Offline
{
    public enum CLType { Creation = 1, Update, Deletion, FunctionCall, BlobUpload, BlobDeletion, OnOpen, OnClose }
}
