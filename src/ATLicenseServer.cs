/*
 * Acts as the central license service: it builds per-request license clients, answers
 * license-admin queries, installs or removes license packages, and manages branch contingents and
 * user license allocation. The constructor wires its collaborators in dependency order, loads the
 * current license file and then runs InitLicenseFileDependentMembers. That method runs again after
 * each package change, so the leased-license store, product lookup, server and software-assurance
 * licenses and branch licenses all work from the same license list. Each client request passes
 * through a Process step that yields a LicenseResponse, and BuildClient then picks a builder from
 * that response's product code and state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using CALBEREL.Atlas.License.HardwareId;
using CALBEREL.Atlas.License.LeasedLicense;
using CALBEREL.Atlas.License.LicenseInfo;
using CALBEREL.Atlas.License.Features;
using CALBEREL.Atlas.Log;
using System.Text;
using CALBEREL.Atlas.License.ATSingleLicenseClientBuilder;
using CALBEREL.Atlas.License.BranchLicenses;
using CALBEREL.Atlas.XML.License;


namespace CALBEREL.Atlas.License
{
    public class ATLicenseServer: IATLicenseServer2, IATSingleLicenseClientFactory, IATLicenseConfiguration2, 
                                  IATLicenseUserConfigurationService,
                                  IATLicenseContingentConfiguration, IDebugData
    {
        private readonly ILeasedLicenses _leasedLicenses;
        private readonly ILeasedServerLicense _serverLicense;
        private readonly ILeasedSoftwareAssuranceLicense _softwareAssuranceLicense;
        private readonly ILicenseInfo _licenseInfo;

        private readonly BuilderBase<ATSingleLicenseClient> _builderForLeasedLicenseClients;
        private readonly BuilderBase<ATSingleLicenseClient> _builderForNoMoreLicenseClients;
        private readonly BuilderForNoLeaseClients _builderForNoLeaseLicenseClients;

        private readonly Features.BuilderForFeatureClient _builderForFeatureClients;
        private readonly ProductInfoLookUp _productInfoLookUp;
        private readonly LicenseAdminInformation _licenseAdminInformation;
        private readonly LicenseFileServices _licenseFileServices;
        private readonly SingleLicenseNoLeaseClients _singleLicenseNoLeaseClients;
        private readonly BranchLicenses.BranchLicenses _branchLicenses;

        /// <summary>
        /// Runs the default constructor during type initialization, before this field is first
        /// used, so reading the current license file happens at that point.
        /// </summary>
        public static ATLicenseServer Instance = new ATLicenseServer();
        private readonly HardwareId.HardwareId _hardwareId;
        private const string LogSource = "ATLicenseServer";

        internal ATLicenseServer(): this(new LeasedLicenses(), new LicenseInfo.LicenseInfo(),
                                        new LeasedServerLicense(), new LeasedSoftwareAssuranceLicense())
        {
        }

        /// <summary>
        /// The order of steps matters. The no-lease client registry needs the server and
        /// software-assurance licenses, and BranchLicenses needs that registry. The no-lease
        /// builder needs BranchLicenses. _licenseInfo must be initialized before its licenses are
        /// read. _productInfoLookUp must exist before InitLicenseFileDependentMembers uses it.
        /// </summary>
        internal ATLicenseServer(ILeasedLicenses leasedLicenses, ILicenseInfo licenseInfo,
                               ILeasedServerLicense serverLicense, ILeasedSoftwareAssuranceLicense softwareAssuranceLicense)
        {
            _leasedLicenses = leasedLicenses;
            _licenseInfo = licenseInfo;
            _serverLicense = serverLicense;
            _softwareAssuranceLicense = softwareAssuranceLicense;

            _singleLicenseNoLeaseClients = new SingleLicenseNoLeaseClients(_serverLicense, _softwareAssuranceLicense);
            _branchLicenses = new BranchLicenses.BranchLicenses(_singleLicenseNoLeaseClients, _softwareAssuranceLicense);

            _builderForLeasedLicenseClients = new BuilderForLeasedLicense();
            _builderForNoMoreLicenseClients = new BuilderForNoMoreLicense();
            _builderForNoLeaseLicenseClients = new BuilderForNoLeaseClients(_branchLicenses);
                                                                      
            _builderForFeatureClients = new BuilderForFeatureClient();
            _hardwareId = new HardwareId.HardwareId();


            _licenseFileServices = new LicenseFileServices();
            _licenseInfo.Init(_licenseFileServices.GetPathToCurrentLicenseFile());

            _productInfoLookUp = new ProductInfoLookUp();

            InitLicenseFileDependentMembers(_licenseInfo.GetLicenses());

            // Built last, after every collaborator it reads from has been initialized.
            _licenseAdminInformation = new LicenseAdminInformation(_productInfoLookUp, _leasedLicenses, _licenseInfo, _branchLicenses);
        }

        /// <summary>
        /// Re-initializes every member that depends on the installed license list; the constructor,
        /// RemoveLicensePackage and AddLicensePackage call it.
        /// </summary>
        private void InitLicenseFileDependentMembers(List<ILICXmlProductLicense> xmlLicenses)
        {
            _leasedLicenses.Init(xmlLicenses);
            _productInfoLookUp.Init(xmlLicenses);

            // The product lookup must be initialized first, because the software-assurance edition
            // is read from it.
            int softwareAssuranceEdition = _productInfoLookUp.GetSoftwareAssuranceEdition();
            // Passes this before the constructor has finished when called from it; at that moment
            // _licenseAdminInformation is still unassigned.
            _softwareAssuranceLicense.Init(this, softwareAssuranceEdition);
            _serverLicense.Init(this);

            _branchLicenses.Init(xmlLicenses);
        }

        public bool IsAlive()
        {
            return true;
        }



        public bool RenewLicense(ATGuid singleLicenseId)
        {
            return _leasedLicenses.Renew(singleLicenseId);
        }

        public void ResetAllLicenseLeaseTimeForClient(ATGuid clientId) { _leasedLicenses.ResetAllLicenseLeaseTimeForClient(clientId); }

        /// <summary>
        /// Releases the lease held by the given single-license id in the leased-license store.
        /// </summary>
        public void ResetLicenseLeaseTime(ATGuid singleLicenseId)
        {
            _leasedLicenses.Release(singleLicenseId);
        }

        public bool IsLicenseInstalled(int productCode)
        {
            return _leasedLicenses.ContainsProduct(productCode);
        }

        public void ReleaseAllExpiredLeasedLicenses()
        {
            _leasedLicenses.ReleaseAllExpired();
        }

    

        /// <summary>
        /// Exceptions from processing or building are logged and rethrown. A null client is logged
        /// but still returned to the caller.
        /// </summary>
        public ATSingleLicenseClient CreateSingleLicenseClient(ATLicenseRequest request)
        {
            ATSingleLicenseClient client = null;
            try
            {
                LicenseResponse licenseResponse = ProcessLicenseRequest(request);
                client = BuildClient(licenseResponse, request);
            }
            catch (Exception ex)
            {
                LicenseLogService.InstanceEx.ERROR("Could not create CreateSingleLicenseClient: Exception occured", ex);
                throw;
            }

            if (client == null)
                LicenseLogService.InstanceEx.ERROR("Could not create CreateSingleLicenseClient: {0}", request);

            return client;
        }

        /// <summary>
        /// Both conditions must hold: the server license is available and the software-assurance
        /// license accepts the request. Leased product codes then get a lease from the store, other
        /// codes get a no-lease response, and a failed check yields a no-more-available response.
        /// </summary>
        private LicenseResponse ProcessLicenseRequest(ATLicenseRequest request)
        {
            if (_serverLicense.IsAvailable() && _softwareAssuranceLicense.IsValid(request))
            {
                if (ATProductCode.IsLeased(request.ProductCode))
                    return _leasedLicenses.GetLicense(request);

                return LicenseResponse.CreateForNoLeasedClient(request); 
            }
            // Queries both conditions again, only to put their current values in the debug
            // message.
            LicenseLogService.InstanceEx.LOG_DEBUG(LogSource, string.Format("LicenseRequest for License '{0}' failed. Serverlicense available: '{1}' SoftwareAssuranceValid: '{2}'",
                                                                 request,
                                                                 _serverLicense.IsAvailable(),
                                                                 _softwareAssuranceLicense.IsValid(request)));
            return LicenseResponse.CreateForNoMoreAvailableLicense(request);
        }

        /// <summary>
        /// Chooses the builder from the product code in the response, not the one in the request. A
        /// leased code whose state is anything other than LicenseLeasedForUser gets a
        /// no-more-license client.
        /// </summary>
        private ATSingleLicenseClient BuildClient(LicenseResponse licenseResponse, ATLicenseRequest request)
        {
            if (ATProductCode.IsLeased(licenseResponse.ProductInfo.Code))
            {
                if (licenseResponse.State != LicenseResponseState.LicenseLeasedForUser)
                    return _builderForNoMoreLicenseClients.Build(licenseResponse);

                return _builderForLeasedLicenseClients.Build(licenseResponse);
            }

            ATSingleLicenseNoLeaseClient licenseClient = _builderForNoLeaseLicenseClients.Build(licenseResponse, request);
            // Registers no-lease clients so that Close can close them and the debug view can
            // report their states.
            _singleLicenseNoLeaseClients.Add(licenseClient);
            return licenseClient;
        }

        ATSingleLicenseClient IATSingleLicenseClientFactory.CreateServer(ATLicenseRequest request)
        {
            LicenseResponse licenseResponse = ProcessServerRequest(request);
            return BuildClient(licenseResponse, request);
        }


        /// <summary>
        /// Unlike ProcessLicenseRequest, this checks only the software-assurance license. It asks
        /// the leased-license store whatever the product code is.
        /// </summary>
        private LicenseResponse ProcessServerRequest(ATLicenseRequest request)
        {
            if (_softwareAssuranceLicense.IsValid(request))
            {
                return _leasedLicenses.GetLicense(request);
            }

            LicenseLogService.InstanceEx.LOG_DEBUG(LogSource, string.Format("ServerLicenseRequest for License '{0}' failed. SoftwareAssuranceLicense is invailable.", request));
            return LicenseResponse.CreateForNoMoreAvailableLicense(request);
        }

        CreateSoftwareAssuranceResult IATSingleLicenseClientFactory.CreateSoftwareAssurance(
                                                                ATLicenseRequest request)

        {
            // Goes straight to the leased-license store, with no server or software-assurance
            // check.
            LicenseResponse licenseResponse = _leasedLicenses.GetLicense(request);
            ATSingleLicenseClient singleLicenseClient = BuildClient(licenseResponse, request);
            // When the response has no expiration date, the current time is used as the
            // expiration.
            return new CreateSoftwareAssuranceResult(singleLicenseClient, licenseResponse.ExpirationDate.HasValue ? licenseResponse.ExpirationDate.Value : DateTime.Now);
        }


        public ATLicenseFeatureClient CreateFeatureClient(ATLicenseFeatureRequest request)
        {
            return _builderForFeatureClients.Build(request);
        }

        public IEnumerable<ATProductCode> GetRequiredProductsForFeature(ATFeature feature)
        {
            return FeatureServices.GetRequiredProducts(feature);
        }

        public Dictionary<ATFeature, List<ATProductCode>> GetRequiredProductsForFeatures(IEnumerable<ATFeature> features)
        {
            return FeatureServices.GetRequiredProducts(features);
        }


        public ATMultibleLicenseClient CreateMultipleLicenseClient(ATLicenseRequestMultipleLicenses request)
        {
            return new ATMultibleLicenseClient(CreateSingleClients(request), request);
        }

        /// <summary>
        /// Only responses in state LicenseLeasedForUser become clients; all others are dropped. If
        /// the server or software-assurance check fails, the failure is logged and an empty
        /// collection is returned.
        /// </summary>
        private ATSingleLicenseClientCollection CreateSingleClients(ATLicenseRequestMultipleLicenses request)
        {
            var single = new ArrayList();
            if (_serverLicense.IsAvailable() && _softwareAssuranceLicense.IsValid(request))
            {
                List<LicenseResponse> allClients = _leasedLicenses.GetMultipleLicenses(request);
                foreach (LicenseResponse licenseResponse in allClients)
                {
                    if (licenseResponse.State == LicenseResponseState.LicenseLeasedForUser)
                    {
                        ATSingleLicenseClient client = BuildClient(licenseResponse, request);
                        single.Add(client);
                    }
                }
            }
            else
                LicenseLogService.InstanceEx.LOG_DEBUG(LogSource, GetLogMessageMultipleLicenses(request));

            return new ATSingleLicenseClientCollection(single);
        }

        private string GetLogMessageMultipleLicenses(ATLicenseRequest request)
        {
            var logMessage = new StringBuilder();
            logMessage.AppendLine("LicenseRequest for MultipleLicenses failed:");
            logMessage.AppendFormat("Request: {0}", request);
            logMessage.AppendLine();
            logMessage.AppendFormat("Serverlicense available: {0}", _serverLicense.IsAvailable());
            logMessage.AppendLine();
            logMessage.AppendFormat("SofwareAssuranceLicense valid: {0}", _softwareAssuranceLicense.IsValid(request));
            return logMessage.ToString();
        }

        /// <summary>
        /// Closes the poll cycle service first, then persists the leased licenses, then closes the
        /// no-lease clients and the branch licenses.
        /// </summary>
        public void Close()
        {
            ATLicensePollCycleService.Close();
            _leasedLicenses.Save();
            _singleLicenseNoLeaseClients.Close();
            _branchLicenses.Close();
        }

        //-----------------------------
        // access for license admins
        //-----------------------------

        public ArrayList GetProductLicensesInfoList()
        {
            // Each admin query copies the collaborator's result into a new ArrayList.
            return new ArrayList(_licenseAdminInformation.GetProductLicenseInfos());
        }

        public ArrayList GetLeasedUserLicenses(ATGuid productId, string licenseOwner)
        {
            return new ArrayList(_licenseAdminInformation.GetLeasedUserLicenses(productId, licenseOwner));
        }

        public ArrayList GetLeasedTapiLineLicenses(ATGuid productId, string licenseOwner)
        {
            return new ArrayList(_licenseAdminInformation.GetLeasedTapiLineLicenses(productId, licenseOwner));
        }

        public ArrayList GetUserLicenseProductInfos()
        {
            return new ArrayList(_licenseAdminInformation.GetUserLicenseProductInfos());                            
        }

        public ArrayList GetTapiLineLicenseProductInfos()
        {
            return new ArrayList(_licenseAdminInformation.GetTapiLineLicenseProductInfos());          
        }

        public ATProductLicenseInfo GetProductInfo(int productCode, int edition, int version)
        {
            return _productInfoLookUp.GetInfo(productCode, edition, version);
        }

        public string GetHardwareId()
        {
            return _hardwareId.GetId();
        }

        public DataSet GetLicensesValidInformation()
        {
            return _licenseAdminInformation.GetLicensesValidInformation();
        }

        public ATSoftwareAssuranceInfo GetSoftwareAssuranceDate()
        {
            return _licenseInfo.GetSoftwareAssuranceDate();
        }

        public ATLicensePackageInfo GetLicensePackageInformations()
        {
            return _licenseInfo.GetLicensePackageInformations();
        }

        public Dictionary<int, int> GetValidProductCodeToCount()
        {
            return _productInfoLookUp.GetValidProductCodeToCount();
        }

        public List<ATGuid> GetConfigGroupIdsWithLicenseErrors()
        {
            return _branchLicenses.GetConfigGroupIdsWithLicenseErrors();
        }

        public string CheckLicensePackage(byte[] fileBytes, string fileName)
        {
            return _licenseInfo.GetLicensePackageStateDescription(fileBytes, fileName);
        }

        /// <summary>
        /// If resetting throws LicenseInfoDeleteLicenseFileException, the method returns without
        /// re-initializing dependent members, which keep their previous license list.
        /// </summary>
        public void RemoveLicensePackage()
        {
            try
            {
                _licenseInfo.Reset();
            }
            catch (LicenseInfoDeleteLicenseFileException)
            {
                
                return;
            }
            InitLicenseFileDependentMembers(_licenseInfo.GetLicenses());
        }

        /// <summary>
        /// Saves the content to a temp file and validates it. The temp file is deleted and
        /// ATException thrown if the package is invalid or the file is already in use. The temp
        /// file is then renamed into place, the previous license file is removed, and everything is
        /// re-initialized from the new path.
        /// </summary>
        public void AddLicensePackage(string fileName, string licenseFileContent)
        {
            SaveFileResult saveFileResult = _licenseFileServices.SaveFile(fileName, licenseFileContent);

            // Save and rename failures surface as ATException carrying the service's error
            // message.
            if (saveFileResult.Failed)
                throw new ATException(saveFileResult.ErrorMessage);

            // PathToTempFile enthält lizenzpackage im tmp Verzeichnis
            LicenseFileInfoResult licenseFileValidationResult = _licenseInfo.IsValid(saveFileResult.PathToTempFile, fileName, licenseFileContent);

            if (licenseFileValidationResult.State == LicenseFileInfoResult.States.Invalid)
            {
                _licenseFileServices.DeleteFile(saveFileResult.PathToTempFile);
                throw new ATException(licenseFileValidationResult.ErrorMessage);
            }
            if (licenseFileValidationResult.State == LicenseFileInfoResult.States.FileAlreadyInUse)
            {
                _licenseFileServices.DeleteFile(saveFileResult.PathToTempFile);
                throw new ATException(licenseFileValidationResult.ErrorMessage);
            }


            FileModificationResult fileModResult = _licenseFileServices.RenameFile(saveFileResult);

            if (fileModResult.Failed)
                throw new ATException(fileModResult.ErrorMessage);

            // The old file is deleted only when its path differs from the new one, so a package
            // saved to the current path is not removed.
            if(saveFileResult.PathToFile != _licenseInfo.GetCurrentLicenseFilePath())
                _licenseFileServices.DeleteFile(_licenseInfo.GetCurrentLicenseFilePath());

            // _licenseInfo must point to the new file before dependent members read its licenses.
            _licenseInfo.Init(saveFileResult.PathToFile);
            InitLicenseFileDependentMembers(_licenseInfo.GetLicenses());
        }

        public ATLicensePackage GetInstalledLicensePackage()
        {
            return _licenseInfo.GetInstalledLicensePackage();
        }

        public void ProcessLicenseRequests(List<ATLicenseUserConfigRequestData> allocateRequests, List<ATLicenseUserConfigRequestData> releaseRequests)
        {
            _branchLicenses.ProcessLicenseRequests(allocateRequests, releaseRequests);
        }

        public void ReleaseAllLicenses(ATGuid branchId, ATGuid userId, string userTimestamp)
        {
            _branchLicenses.ReleaseAllLicenses(branchId, userId, userTimestamp);
        }

        public List<int> GetProductCodes(ATGuid branchId, ATGuid userId)
        {
            return _branchLicenses.GetProductCodes(branchId, userId);
        }

        public Dictionary<int, ATLicenseContingentInfoProductState>
            GetLicenseProblemsFromUser(ATGuid branchId, ATGuid userId)
        {
            return _branchLicenses.GetLicenseProblemsFromUser(branchId, userId);
        }

        /// <summary>
        /// Maps the product codes allocated to the user in the branch to the features those
        /// products require.
        /// </summary>
        public List<ATFeature> GetFeatures(ATGuid branchId, ATGuid userId)
        {
            List<int> productCodes = GetProductCodes(branchId, userId);
            return FeatureServices.GetRequiredFeature(productCodes);
        }

        public ATProductCode GetProductCode(ATFeature feature)
        {
            return FeatureServices.GetRequiredProductIgnoreDependentProducts(feature);
        }

        public void Reset()
        {
            _branchLicenses.Reset();
        }

        public IATLicenseContingent GetCurrent()
        {
            return _branchLicenses.GetCurrent();
        }

        public bool IsEnabled
        {
            get { return _branchLicenses.IsEnabledContingent; }
        }

        public void Enable(IATLicenseContingent contingentConfig)
        {
            _branchLicenses.EnableContingent(contingentConfig.ToATLicenseContingentConfig());
        }

        public void Disable()
        {
            _branchLicenses.DisableContingent();
        }

        public void Add(ATGuid branchId, Dictionary<int, int> contingent, string branchTimestamp)
        {
            _branchLicenses.AddBranch(branchId, contingent, branchTimestamp);
        }

        public void Update(ATGuid branchId, Dictionary<int, int> contingent, string licenceTimestamp)
        {
            _branchLicenses.UpdateBranch(branchId, contingent, licenceTimestamp);
        }

        public void Remove(ATGuid branchId)
        {
            _branchLicenses.RemoveBranch(branchId);
        }

        public IATLicenseContingentInfo GetContingentInfo()
        {
            return _branchLicenses.GetContingentInfo();
        }

        //-------------------------
        // Debug
        //-------------------------

        List<ATProductLicenseInfo> IDebugData.GetAllProductLicenseInfos(){ return _productInfoLookUp.GetAll(true);}

        /// <summary>
        /// The debug methods cast collaborators to their debug interfaces, so an implementation
        /// lacking that interface throws InvalidCastException here.
        /// </summary>
        Dictionary<ATGuid, Dictionary<int, SortedList<string, ATGuid>>> IDebugData.GetPendingLicenseRequests()
        {
            return ((IBranchLicenseDebugInfos)_branchLicenses).GetPendingLicenseRequests();
        }

        Dictionary<ATGuid, Dictionary<int, SortedList<string, ATGuid>>> IDebugData.GetBranchLicensesBranchTree()
        {
            return ((IBranchLicenseDebugInfos)_branchLicenses).GetBranchTree();
        }

        Dictionary<ATGuid, Dictionary<int,ATSingleLicenseClient.enumLicenseState>> IDebugData.GetSingleLicenseClientStates()
        {
            return ((ISingleLicenseNoLeaseClientsDebugInfos)_singleLicenseNoLeaseClients).GetClientsLicenseStates();
        }
    }
}
