/*
 * Keeps the text of five PowerShell scripts as string constants, for a host to run with the
 * parameters each script declares. Two unpack a pelsara zip: one straight into the per-user packer
 * folder, the other into a temp folder from which an elevated installer runs. One enables Hyper-V
 * features and returns whether a restart is needed. One installs or updates a list of gallery
 * modules and returns $true, and one returns a hashtable with the installed and available versions
 * of a module. The scripts share no state, and each defines any helper function it calls.
 */
namespace Pelsara.App;

/// <summary>
/// Several scripts repeat Test-CommandExist. It sets ErrorActionPreference to stop so that
/// Get-Command throws for an unknown name, turns that into $false in the catch, and restores the
/// caller's preference in finally so later error handling is unchanged. Enable-PSConsoleWriter
/// returns at once on PowerShell 4 and later; on older hosts a reflection failure only warns. In
/// ZeroScript, the Stop preference makes Write-Error terminating, so on a nonzero exit code the
/// temp folder is removed before the error is written, and the later Remove-Item runs only on
/// success.
/// </summary>
internal class InstallationScripts
{
    /// <summary>
    /// Raw string literal, so quotes appear as written. The other scripts are verbatim strings
    /// where every quote must be doubled. DownloadUrl is mandatory and is used as a path for
    /// Expand-Archive, so it must name a zip file the script can reach. The zip is unpacked
    /// straight into LOCALAPPDATA\pelsara\packer. On PowerShell below 5 it falls back to
    /// Shell.Application CopyHere, and any failure there is rethrown. TEMP falls back to
    /// SystemDrive\temp when unset, and TEMP\pelsara\packerInstall is created if it is missing.
    /// </summary>
    public const string PackerScript = """
<#
    .SYNOPSIS
    Downloads and installs pelsara-packer on the local machine.

    .DESCRIPTION
    Retrieves the pelsara-packer package for the latest or a specified version,
    and downloads and installs the application to the local machine.

    .NOTES
    =====================================================================

    Copyright 2022 Contoso Ltd.,

    Based on Chocolatey installation script, original copyright:

    Copyright 2017 - 2020 Chocolatey Software, Inc, and the
    original authors/contributors from ChocolateyGallery
    Copyright 2011 - 2017 RealDimensions Software, LLC, and the
    original authors/contributors from ChocolateyGallery
    at https://github.com/chocolatey/chocolatey.org

    Licensed under the Apache License, Version 2.0 (the "License");
    you may not use this file except in compliance with the License.
    You may obtain a copy of the License at

      http://www.apache.org/licenses/LICENSE-2.0

    Unless required by applicable law or agreed to in writing, software
    distributed under the License is distributed on an "AS IS" BASIS,
    WITHOUT WARRANTIES OR CONDITIONS OF ANY KIND, either express or implied.
    See the License for the specific language governing permissions and
    limitations under the License.
    =====================================================================

    Environment Variables, specified as $env:NAME in PowerShell.exe and %NAME% in cmd.exe.
    For explicit proxy, please set $env:pelsaraProxyLocation and optionally $env:pelsaraProxyUser and $env:pelsaraProxyPassword
    For an explicit version of pelsara, please set $env:pelsaraVersion = 'versionnumber'
    To target a different url for pelsara.zip, please set $env:pelsaraDownloadUrl = 'full url to zip file'
    NOTE: $env:pelsaraDownloadUrl does not work with $env:pelsaraVersion.
    To bypass the use of any proxy, please set $env:pelsaraIgnoreProxy = 'true'


#>
[CmdletBinding(DefaultParameterSetName = 'Default')]
[Diagnostics.CodeAnalysis.SuppressMessageAttribute("PSAvoidUsingConvertToSecureStringWithPlainText", "")]

param(
    # The URL to download pelsara from. This defaults to the value of
    # $env:pelsaraDownloadUrl, if it is set, and otherwise falls back to the
    # official pelsara community repository to download the pelsara package.
    # Can be used for offline installation by providing a path to a pelsara.zip
    [Parameter(Mandatory = $true)]
    [string]
    $DownloadUrl
)

# settings
$ErrorActionPreference = "Stop"
$InstallPath = "${env:LOCALAPPDATA}\pelsara\packer"

Write-Host "Installing pelsara-packer..."

#region Functions

Function Test-CommandExist {
[CmdletBinding()]
    [OutputType([System.Boolean])]
    param(
        [Parameter(Mandatory = $true)]
        [string] $command
    )

    $oldPreference = $ErrorActionPreference
    $ErrorActionPreference = "stop"

    try {
        if(Get-Command $command){
            $true
        }
    } catch {
        $false
    } finally {
        $ErrorActionPreference=$oldPreference
    }

}

function Enable-PSConsoleWriter {
    <#
    .SYNOPSIS
    Workaround for a bug in output stream handling PS v2 or v3.

    .DESCRIPTION
    PowerShell v2/3 caches the output stream. Then it throws errors due to the
    FileStream not being what is expected. Fixes "The OS handle's position is
    not what FileStream expected. Do not use a handle simultaneously in one
    FileStream and in Win32 code or another FileStream." error.

    .EXAMPLE
    Enable-PSConsoleWriter

    .NOTES
    General notes
    #>

    [CmdletBinding()]
    param()
    if ($PSVersionTable.PSVersion.Major -gt 3) {
        return
    }

    try {
        # http://blog.example/2008/07/30/workaround-the-os-handles-position-is-not-what-filestream-expected/ plus comments
        $bindingFlags = [Reflection.BindingFlags] "Instance,NonPublic,GetField"
        $objectRef = $host.GetType().GetField("externalHostRef", $bindingFlags).GetValue($host)

        $bindingFlags = [Reflection.BindingFlags] "Instance,NonPublic,GetProperty"
        $consoleHost = $objectRef.GetType().GetProperty("Value", $bindingFlags).GetValue($objectRef, @())
        [void] $consoleHost.GetType().GetProperty("IsStandardOutputRedirected", $bindingFlags).GetValue($consoleHost, @())

        $bindingFlags = [Reflection.BindingFlags] "Instance,NonPublic,GetField"
        $field = $consoleHost.GetType().GetField("standardOutputWriter", $bindingFlags)
        $field.SetValue($consoleHost, [Console]::Out)

        [void] $consoleHost.GetType().GetProperty("IsStandardErrorRedirected", $bindingFlags).GetValue($consoleHost, @())
        $field2 = $consoleHost.GetType().GetField("standardErrorWriter", $bindingFlags)
        $field2.SetValue($consoleHost, [Console]::Error)
    } catch {
        Write-Warning "Unable to apply redirection fix."
    }
}


#endregion Functions

#region Pre-check

# Ensure we have all our streams setup correctly, needed for older PSVersions.
Enable-PSConsoleWriter

#endregion Pre-check

#region Setup

if (-not $env:TEMP) {
    $env:TEMP = Join-Path $env:SystemDrive -ChildPath 'temp'
}

$pelsaraTempDir = Join-Path $env:TEMP -ChildPath "pelsara"
$tempDir = Join-Path $pelsaraTempDir -ChildPath "packerInstall"

if (-not (Test-Path $tempDir -PathType Container)) {
    $null = New-Item -Path $tempDir -ItemType Directory
}

#endregion Setup

#region Download & Extract pelsara
$file = $downloadUrl

Write-Verbose "Extracting $file to $InstallPath"
if ($PSVersionTable.PSVersion.Major -lt 5) {
    # Determine unzipping method
    Write-Verbose 'Using built-in compression to unzip'

    try {
        $shellApplication = New-Object -ComObject Shell.Application
        $null = New-Item -Path $InstallPath -ItemType Directory -Force
        $zipPackage = $shellApplication.NameSpace($file)
        $destinationFolder = $shellApplication.NameSpace($InstallPath)
        $destinationFolder.CopyHere($zipPackage.Items(), 0x10)
    } catch {
        Write-Warning "Unable to unzip package using built-in compression. "
        throw $_
    }
} else {
    Microsoft.PowerShell.Archive\Expand-Archive -Path $file -DestinationPath $InstallPath -Force
}

if($deleteFile) {
    Remove-Item $file
}
#endregion Download & Extract pelsara

Write-Host "pelsara-packer was installed in path $InstallPath"

""";

    /// <summary>
    /// Verbatim string, so an embedded quote is written as two. DownloadUrl must be a zip that
    /// contains bin\pelsara-zero.exe; it is unpacked to TEMP\pelsara\pelsaraInstall. The installer runs
    /// elevated through runas in a hidden window and writes its progress to TEMP\pelsara\install.log.
    /// The script polls every 100 ms until that file exists or the installer has exited, and then
    /// tails it. Each log line is split at the first ']' so only the text after the prefix is shown.
    /// For example, "[info] Copying files" becomes "Copying files". After the installer exits, the
    /// whole TEMP\pelsara folder is removed, including the log. The current session's PATH is
    /// reloaded from the machine value only when it does not already contain the pelsara bin folder.
    /// The process exit code decides whether the PATH step runs.
    /// </summary>
    public const string ZeroScript = @"
<#
    .SYNOPSIS
    Downloads and installs pelsara-zero on the local machine.

    .DESCRIPTION
    Retrieves the pelsara-zero package for the latest or a specified version,
    and downloads and installs the application to the local machine.

    .NOTES
    =====================================================================

    Copyright 2022-2025 Contoso Ltd.,

    Based on Chocolatey installation script, original copyright:

    Copyright 2017 - 2020 Chocolatey Software, Inc, and the
    original authors/contributors from ChocolateyGallery
    Copyright 2011 - 2017 RealDimensions Software, LLC, and the
    original authors/contributors from ChocolateyGallery
    at https://github.com/chocolatey/chocolatey.org

    Licensed under the Apache License, Version 2.0 (the ""License"");
    you may not use this file except in compliance with the License.
    You may obtain a copy of the License at

      http://www.apache.org/licenses/LICENSE-2.0

    Unless required by applicable law or agreed to in writing, software
    distributed under the License is distributed on an ""AS IS"" BASIS,
    WITHOUT WARRANTIES OR CONDITIONS OF ANY KIND, either express or implied.
    See the License for the specific language governing permissions and
    limitations under the License.
    =====================================================================

    Environment Variables, specified as $env:NAME in PowerShell.exe and %NAME% in cmd.exe.
    For explicit proxy, please set $env:pelsaraProxyLocation and optionally $env:pelsaraProxyUser and $env:pelsaraProxyPassword
    For an explicit version of pelsara, please set $env:pelsaraVersion = 'versionnumber'
    To target a different url for pelsara.zip, please set $env:pelsaraDownloadUrl = 'full url to zip file'
    NOTE: $env:pelsaraDownloadUrl does not work with $env:pelsaraVersion.
    To bypass the use of any proxy, please set $env:pelsaraIgnoreProxy = 'true'


#>
[CmdletBinding(DefaultParameterSetName = 'Default')]
[Diagnostics.CodeAnalysis.SuppressMessageAttribute(""PSAvoidUsingConvertToSecureStringWithPlainText"", """")]

param(
    # The URL to download pelsara from. This defaults to the value of
    # $env:pelsaraDownloadUrl, if it is set, and otherwise falls back to the
    # official pelsara community repository to download the pelsara package.
    # Can be used for offline installation by providing a path to a pelsara.zip
    [Parameter(Mandatory = $true)]
    [string]
    $DownloadUrl
)

# settings

$ErrorActionPreference = ""Stop""
[Net.ServicePointManager]::SecurityProtocol = [Net.ServicePointManager]::SecurityProtocol -bor [Net.SecurityProtocolType]::Tls12


#region Functions

Function Test-CommandExist {
[CmdletBinding()]
    [OutputType([System.Boolean])]
    param(
        [Parameter(Mandatory = $true)]
        [string] $command
    )

    $oldPreference = $ErrorActionPreference
    $ErrorActionPreference = ""stop""

    try {
        if(Get-Command $command){
            $true
        }
    } catch {
        $false
    } finally {
        $ErrorActionPreference=$oldPreference
    }

}

function Enable-PSConsoleWriter {
    <#
    .SYNOPSIS
    Workaround for a bug in output stream handling PS v2 or v3.

    .DESCRIPTION
    PowerShell v2/3 caches the output stream. Then it throws errors due to the
    FileStream not being what is expected. Fixes ""The OS handle's position is
    not what FileStream expected. Do not use a handle simultaneously in one
    FileStream and in Win32 code or another FileStream."" error.

    .EXAMPLE
    Enable-PSConsoleWriter

    .NOTES
    General notes
    #>

    [CmdletBinding()]
    param()
    if ($PSVersionTable.PSVersion.Major -gt 3) {
        return
    }

    try {
        # http://blog.example/2008/07/30/workaround-the-os-handles-position-is-not-what-filestream-expected/ plus comments
        $bindingFlags = [Reflection.BindingFlags] ""Instance,NonPublic,GetField""
        $objectRef = $host.GetType().GetField(""externalHostRef"", $bindingFlags).GetValue($host)

        $bindingFlags = [Reflection.BindingFlags] ""Instance,NonPublic,GetProperty""
        $consoleHost = $objectRef.GetType().GetProperty(""Value"", $bindingFlags).GetValue($objectRef, @())
        [void] $consoleHost.GetType().GetProperty(""IsStandardOutputRedirected"", $bindingFlags).GetValue($consoleHost, @())

        $bindingFlags = [Reflection.BindingFlags] ""Instance,NonPublic,GetField""
        $field = $consoleHost.GetType().GetField(""standardOutputWriter"", $bindingFlags)
        $field.SetValue($consoleHost, [Console]::Out)

        [void] $consoleHost.GetType().GetProperty(""IsStandardErrorRedirected"", $bindingFlags).GetValue($consoleHost, @())
        $field2 = $consoleHost.GetType().GetField(""standardErrorWriter"", $bindingFlags)
        $field2.SetValue($consoleHost, [Console]::Error)
    } catch {
        Write-Warning ""Unable to apply redirection fix.""
    }
}


#endregion Functions

#region Pre-check

# Ensure we have all our streams setup correctly, needed for older PSVersions.
Enable-PSConsoleWriter

#endregion Pre-check

#region Setup

if (-not $env:TEMP) {
    $env:TEMP = Join-Path $env:SystemDrive -ChildPath 'temp'
}

$pelsaraTempDir = Join-Path $env:TEMP -ChildPath ""pelsara""
$tempDir = Join-Path $pelsaraTempDir -ChildPath ""pelsaraInstall""

if (-not (Test-Path $tempDir -PathType Container)) {
    $null = New-Item -Path $tempDir -ItemType Directory
}

#endregion Setup

#region Extract pelsara

$file = $downloadUrl
Write-Verbose ""Extracting $file to $tempDir""
Write-Information ""Extracting installation package...""

import-module Microsoft.PowerShell.Archive
Microsoft.PowerShell.Archive\Expand-Archive -Path $file -DestinationPath $tempDir -Force

#endregion Extract pelsara

#region Install pelsara

Write-Information ""Starting pelsara-zero installation."" -InformationAction Continue
Write-Host

$toolsFolder = Join-Path $tempDir -ChildPath ""bin""
$pelsaraInstallExe = Join-Path $toolsFolder -ChildPath ""pelsara-zero.exe""

$installLogFile = Join-Path $pelsaraTempDir ""install.log""
$process = Start-Process $pelsaraInstallExe -ArgumentList @(""install --outFile """"${installLogFile}"""" --deleteOutFile"") -Verb runas -WindowStyle Hidden -PassThru

while(!(Test-Path $installLogFile) -and !$process.HasExited){
    Start-Sleep -Milliseconds 100
}

Get-Content $installLogFile -Wait -Tail 1 -ErrorAction SilentlyContinue | % {
    $parts = $_.ToString().Split([char[]]']', 2)

    if($parts.Length -lt 2){
        Write-Information $_ -InformationAction Continue
    } else{
        $line = $parts[1].TrimStart()
        Write-Information $line  -InformationAction Continue
    }
}

$process.WaitForExit()
if ($process.ExitCode -ne 0) {
    Remove-Item $pelsaraTempDir -Recurse -ErrorAction Continue
    Write-Error ""Installation of pelsara-zero failed with exit code $($process.ExitCode).""
}

Write-Verbose 'Cleanup temporary files'
Remove-Item $pelsaraTempDir -Recurse -ErrorAction Continue

if ($process.ExitCode -ne 0) {
    return
}


Write-Verbose 'Ensuring pelsara commands are on the path'

$pelsaraPath = ""$env:PROGRAMFILES\pelsara\zero""
$pelsaraExePath = Join-Path $pelsaraPath -ChildPath 'bin'

# Update current process PATH environment variable if it needs updating.
if ($env:Path -notlike ""*$pelsaraExePath*"") {
    $env:Path = [Environment]::GetEnvironmentVariable('Path', [System.EnvironmentVariableTarget]::Machine);
}

# The pelsara PowerShell modules are NOT installed here. The app manages pelsara
# through the embedded compute client; the PowerShell modules are an optional
# add-on the user can install from the Apps page.
";

    /// <summary>
    /// Takes one of two paths. Where Get-WindowsFeature exists, it checks Hyper-V-PowerShell and
    /// then Hyper-V, installs each one that is missing and reads RestartNeeded from the result.
    /// Otherwise it lists the Microsoft-Hyper-V* optional features that are not Enabled and enables
    /// the core Microsoft-Hyper-V feature on its own first. It then queries again, so features the
    /// first call already enabled are skipped, and enables each remaining one. Every call passes
    /// -NoRestart, which leaves the restart to the caller through the returned value. For example,
    /// if only the core feature asks for a restart, $needsRestart stays $true even when every later
    /// feature reports none.
    /// </summary>
    public const string HyperVScript = @"$needsRestart = $false

$ErrorActionPreference = ""Stop""

Function Test-CommandExist {
[CmdletBinding()]
    [OutputType([System.Boolean])]
    param(
        [Parameter(Mandatory = $true)]
        [string] $command
    )

    $oldPreference = $ErrorActionPreference
    $ErrorActionPreference = ""stop""

    try {
        if(Get-Command $command){
            $true
        }
    } catch {
        $false
    } finally {
        $ErrorActionPreference=$oldPreference
    }

}

if((Test-CommandExist ""Get-WindowsFeature"")){

    $HyperVPSFeature = Get-WindowsFeature -Name 'Hyper-V-PowerShell'
    $RestartRequired = $false
	if($HyperVPSFeature.Installed -eq $false){
		Write-Warning ""Hyper-V PowerShell is not installed. Installing feature...""
        $result = $HyperVPSFeature | Install-WindowsFeature
        $RestartRequired = $result.RestartNeeded
	}

    if($RestartRequired){
        $needsRestart = $true
	}

	$HyperVFeature = Get-WindowsFeature -Name 'Hyper-V'
	if($HyperVFeature.Installed -eq $false){
		Write-Warning ""Hyper-V is not installed. Installing feature...""
        $result = $HyperVFeature | Install-WindowsFeature
        $RestartRequired = $result.RestartNeeded
	}

    if($RestartRequired){
        $needsRestart = $true
	}
    
} else{
    $MissingHyperVFeatures = Get-WindowsOptionalFeature -FeatureName Microsoft-Hyper-V* -Online `
                | Where-Object { $_.State -ne ""Enabled"" }

    # Check if Hyper-V is enabled
    if($MissingHyperVFeatures) {
        
        $missingHypervisorFeature = $MissingHyperVFeatures | Where-Object { 
            # check if Hyper-V core feature is missing
            # this is a special case as it cannot be installed in same command as other Hyper-V features
            $_.FeatureName -eq ""Microsoft-Hyper-V"" }
        
        if($missingHypervisorFeature){

            Write-Warning ""Installing Hyper-V feature. This may take a moment.""

            Enable-WindowsOptionalFeature -FeatureName Microsoft-Hyper-V -All -Online `
                -NoRestart -OutVariable results | Out-Null 

            if ($results.RestartNeeded -eq $true) {
                $needsRestart = $true
            }
        }

        # install all other Hyper-V features
        $MissingHyperVFeatures = Get-WindowsOptionalFeature -FeatureName Microsoft-Hyper-V* -Online `
                | Where-Object { $_.State -ne ""Enabled"" }

        $MissingHyperVFeatures | ForEach-Object { 
            Write-Warning ""Enabling Hyper-V feature: $($_.DisplayName)""
            Enable-WindowsOptionalFeature -FeatureName $_.FeatureName -All -Online `
            -NoRestart -OutVariable results | Out-Null 

            if ($results.RestartNeeded -eq $true) {
                # this is used, linter issue
                $needsRestart = $true
            }
        }
    }

}


return $needsRestart";

    /// <summary>
    /// Adds TLS 1.2 with -bor so protocols that are already enabled stay on. It bootstraps the
    /// NuGet provider and marks PSGallery trusted so that Install-Module runs without a
    /// confirmation prompt. A name with no installed copy is installed with -Force. An installed
    /// module goes to Update-Module with -ErrorAction Continue, so a failed update writes an error
    /// and the loop moves on, while a failed install stops the script under the Stop preference.
    /// With no arguments it handles the two default modules, and it returns $true only after the
    /// loop finishes.
    /// </summary>
    public const string ModulesUpdateScript = @"[CmdletBinding(DefaultParameterSetName = 'Default')]

param(
    [Parameter(Mandatory = $false)]
    [string[]] $ModuleNames = @( ""Pelsara.ComputeClient"", ""Pelsara.IdentityClient"" )
)

$ErrorActionPreference = ""Stop""
[Net.ServicePointManager]::SecurityProtocol = [Net.ServicePointManager]::SecurityProtocol -bor [Net.SecurityProtocolType]::Tls12

Write-Information ""Ensuring Powershell gallery is enabled"" -InformationAction Continue
Get-PackageProvider NuGet -ForceBootstrap | Out-Null;
Set-PSRepository PSGallery -InstallationPolicy Trusted | Out-Null

$ModuleNames | ForEach-Object {
    $ModuleName = $_
    $module = Get-Module $ModuleName -ListAvailable
    
    if(-not $module){
        Write-Information ""Installing module $ModuleName"" -InformationAction Continue
        Install-Module $ModuleName -Force
    }else {
        Write-Information ""Updating module $ModuleName"" -InformationAction Continue
        Update-Module $ModuleName -ErrorAction Continue
    }
}

return $true";

    /// <summary>
    /// Sorts every installed copy of the module by Version in descending order and keeps the first.
    /// With 1.2.0 and 1.3.0 installed, Installed is "1.3.0". Available starts equal to Installed
    /// and is replaced only when RemoteUpdate is true, Find-Module exists and PSGallery returns a
    /// match. Errors in that lookup are silenced, so a failed lookup leaves both values the same.
    /// If the module is not installed at all, Installed stays unset and comes back as $null, and
    /// Available is the text latest.
    /// </summary>
    public const string ModuleVersionScript = @"[CmdletBinding(DefaultParameterSetName = 'Default')]

param(
    [Parameter(Mandatory = $true)]
    [string]
    $ModuleName,
    [Parameter(Mandatory = $true)]
    [boolean]
    $RemoteUpdate
)

Function Test-CommandExist {
[CmdletBinding()]
    [OutputType([System.Boolean])]
    param(
        [Parameter(Mandatory = $true)]
        [string] $command
    )

    $oldPreference = $ErrorActionPreference
    $ErrorActionPreference = ""stop""

    try {
        if(Get-Command $command){
            $true
        }
    } catch {
        $false
    } finally {
        $ErrorActionPreference=$oldPreference
    }

}

$ErrorActionPreference = ""Stop""
[Net.ServicePointManager]::SecurityProtocol = [Net.ServicePointManager]::SecurityProtocol -bor [Net.SecurityProtocolType]::Tls12


$installed= Get-Module $ModuleName -ListAvailable -ErrorAction SilentlyContinue `
   | Sort-Object Version -Descending | Select-Object -First 1

if($installed){
   $installedVersion = $installed.Version.ToString()
   $availableVersion = $installedVersion
   
   if($RemoteUpdate){
       if((Test-CommandExist ""Find-Module"")){
           $available = Find-Module $ModuleName -Repository PSGallery -ErrorAction SilentlyContinue
           if($available){
               $availableVersion = $available.Version.ToString()
           }
       }
   }
} else{
   $availableVersion = ""latest""
}
return @{
    Installed = $installedVersion
    Available = $availableVersion
}
";
}
