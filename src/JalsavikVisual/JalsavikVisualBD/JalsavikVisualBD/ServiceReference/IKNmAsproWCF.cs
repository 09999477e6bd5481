using System;
using System.CodeDom.Compiler;
using System.ServiceModel;
using Midas;

namespace KNmAsproBD.ServiceReference
{
    [GeneratedCode("System.ServiceModel", "4.0.0.0"), ServiceContract(Namespace="http://kactus", ConfigurationName="ServiceReference.IKNmAsproWCF", SessionMode=SessionMode.Required)]
    public interface IKNmAsproWCF
    {
        
        [ServiceKnownType(typeof(object[])), OperationContract(Action="http://kactus/IKNmAsproWCF/AS_ApplyUpdates", ReplyAction="http://kactus/IKNmAsproWCF/AS_ApplyUpdatesResponse")]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);
        
        [ServiceKnownType(typeof(object[])), OperationContract(Action="http://kactus/IKNmAsproWCF/AS_GetRecords", ReplyAction="http://kactus/IKNmAsproWCF/AS_GetRecordsResponse")]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);
        
        [ServiceKnownType(typeof(object[])), OperationContract(Action="http://kactus/IKNmAsproWCF/AS_DataRequest", ReplyAction="http://kactus/IKNmAsproWCF/AS_DataRequestResponse")]
        object AS_DataRequest(string ProviderName, object[] Data);
        
        [ServiceKnownType(typeof(object[])), OperationContract(Action="http://kactus/IKNmAsproWCF/AS_GetProviderNames", ReplyAction="http://kactus/IKNmAsproWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();
        
        [ServiceKnownType(typeof(object[])), OperationContract(Action="http://kactus/IKNmAsproWCF/AS_GetParams", ReplyAction="http://kactus/IKNmAsproWCF/AS_GetParamsResponse")]
        object AS_GetParams(string ProviderName, ref object OwnerData);
        
        [ServiceKnownType(typeof(object[])), OperationContract(Action="http://kactus/IKNmAsproWCF/AS_RowRequest", ReplyAction="http://kactus/IKNmAsproWCF/AS_RowRequestResponse")]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);
        
        [ServiceKnownType(typeof(object[])), OperationContract(Action="http://kactus/IKNmAsproWCF/AS_Execute", ReplyAction="http://kactus/IKNmAsproWCF/AS_ExecuteResponse")]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);
        
        [ServiceKnownType(typeof(object[])), OperationContract(Action="http://kactus/IKNmAsproWCF/ProgramLogin", ReplyAction="http://kactus/IKNmAsproWCF/ProgramLoginResponse")]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);

        [ServiceKnownType(typeof(object[])), OperationContract(Action="http://kactus/IKNmAsproWCF/Generic", ReplyAction="http://kactus/IKNmAsproWCF/GenericResponse")]
        int Generic(object[] pDataIN, out object[] pDataOUT);

        [OperationContract(Action="http://kactus/IKNmAsproWCF/BuscarFechaServidor", ReplyAction="http://kactus/IKNmAsproWCF/BuscarFechaServidorResponse")]
        DateTime BuscarFechaServidor();        

        [OperationContract(Action="http://kactus/IKNmAsproWCF/ActualizarSalidas", ReplyAction="http://kactus/IKNmAsproWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);

        [ServiceKnownType(typeof(object[])), OperationContract(Action="http://kactus/IKNmAsproWCF/BuscarPathProgramaArreglo", ReplyAction="http://kactus/IKNmAsproWCF/BuscarPathProgramaArregloResponse")]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);
        
        [ServiceKnownType(typeof(object[])), OperationContract(Action="http://kactus/IKNmAsproWCF/GenerarRMT", ReplyAction="http://kactus/IKNmAsproWCF/GenerarRMTResponse")]
        int GenerarRMT(object[] pDataIN);

        [ServiceKnownType(typeof(object[])), OperationContract(Action="http://kactus/IKNmAsproWCF/AsignaEmpresa", ReplyAction="http://kactus/IKNmAsproWCF/AsignaEmpresaResponse")]
        void AsignaEmpresa(object[] pDataIN);

        [ServiceKnownType(typeof(object[])), OperationContract(Action="http://kactus/IKNmAsproWCF/EjecutarSQL", ReplyAction="http://kactus/IKNmAsproWCF/EjecutarSQLResponse")]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);

    }
}
