<%@ Page Title="Search for a Job" Language="C#" MasterPageFile="~/Home.Master" AutoEventWireup="true" Inherits="Enterprise.Search4Job" %>
<asp:Content ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1>Search for a Job</h1>
</asp:Content>
