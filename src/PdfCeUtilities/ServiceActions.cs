/*
 * Stops the product's Windows service, trying three candidate service names in order and using the
 * first that resolves. It waits up to 60 seconds for the Stopped state. Every failure, including
 * no service being found, is only logged, because the action always returns Success.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.ServiceProcess;

namespace PdfCeUtilities
{
    public class ServiceActions
    {
        [CustomAction]
        public static ActionResult StopService(Session session)
        {
            session.Log("Stopping service.");

            try
            {
                ServiceController serviceController = null;

                foreach (string serviceName in new string[] { "EvviriaPdfCompressor", "EvviriaMaestroService", "LorvolinPremierCompression" })
                {
                    try
                    {
                        serviceController = new ServiceController(serviceName);

                        // If creating the controller or reading its name throws, the catch moves
                        // on to the next candidate. A match breaks out with serviceController
                        // still pointing at that service.
                        if (serviceController.ServiceName == serviceName)
                        {
                            break;
                        }
                    }
                    catch
                    {
                        // ignore exception, try next
                    }

                    session.Log($"Service with name '{serviceName}' does not exist.");
                }
                
                if (serviceController == null || string.IsNullOrEmpty(serviceController.ServiceName))
                {
                    throw new Exception("Could not find the service.");
                }

                if (serviceController.Status == ServiceControllerStatus.Stopped)
                {
                    session.Log("The service is stopped already.");
                }
                else
                {                    
                    // A stop already in progress is not requested again, and the wait below covers
                    // both cases.
                    if (serviceController.Status != ServiceControllerStatus.StopPending)
                    {
                        serviceController.Stop();
                    }

                    // The wait throws a timeout exception after 60 s, which the outer catch logs.
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                }

                session.Log("Successfully stopped the service.");
            }
            catch (Exception ex)
            {
                session.Log($"Failed to stop the service: {ex.Message}");
                // continue anyways
            }

            return ActionResult.Success;
        }
    }
}
